/*
 * Builds a StandardAttribute from an Aras item by copying four of its pwb properties, including
 * the CATIA name, which only code inside this class can set.
 */
using System;
using PwbArasCommon;
using PwbServerAddin.Base;
using Aras.IOM;

namespace PwbServerAddin.Base
{
    public class StandardAttribute : Attribute
    {
        private string _CatiaName;
        public string CatiaName
        {
            get { return _CatiaName; }
            private set { _CatiaName = value; }
        }

        /// <summary>
        /// Fills and returns a new instance, so the object it is called on is left unchanged.
        /// </summary>
        public StandardAttribute CreateStandardAttribute(Item CurrentItem, Innovator InnovatorObj)
        {
            StandardAttribute result = new StandardAttribute()
            {
                RelationType = CurrentItem.getProperty("pwb_relation_type"),
                InnovatorName = CurrentItem.getProperty("pwb_innovator_name"),
                Direction = CurrentItem.getProperty("pwb_direction"),
                CatiaName = CurrentItem.getProperty("pwb_catia_name")
            };
            return result;
        }
    }
}
