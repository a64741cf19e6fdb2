/*
 * Holds attribute mapping settings that are copied from an item's pwb_ properties; CatiaLabel can
 * be set only inside this class.
 */
using System;
using PwbArasCommon;
using Aras.IOM;

namespace PwbServerAddin.Base
{
    public class UserDefAttribute : Attribute
    {
        private string _CatiaLabel;
        public string CatiaLabel
        {
            get { return _CatiaLabel; }
            private set { _CatiaLabel = value; }
        }

        /// <summary>
        /// Creates the user attribute.
        /// </summary>
        /// <param name="CurrentItem">The current item.</param>
        /// <param name="InnovatorObj">The innovator obj.</param>
        /// <returns></returns>
        public UserDefAttribute CreateUserAttribute(Item CurrentItem, Innovator InnovatorObj)
        {
            // Builds a new instance rather than filling this one, copying four pwb_ properties
            // from CurrentItem and leaving this object's values untouched.
            return new UserDefAttribute()
            {
                RelationType = CurrentItem.getProperty("pwb_relation_type"),
                InnovatorName = CurrentItem.getProperty("pwb_innovator_name"),
                Direction = CurrentItem.getProperty("pwb_direction"),
                CatiaLabel = CurrentItem.getProperty("pwb_catia_label")
            };
        }
        
    }
}
