/*
 * Holds a pending change to one item: the item itself, the attribute names and values to set on
 * it, and whether a new version should be created. ObjectUpdateUtil creates these and keys them by
 * item id.
 */
using Aras.IOM;
using System.Collections.Generic;
using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions.UpdatePdmFileData
{
    class ObjToBeUpdated
    {
        private Item _ItemToBeUpdated;
        private bool _CreateNewVersion;
        IDictionary<string, string> _Attributes;
        private ArasUtil _ArasUtilObj;

        public ObjToBeUpdated(Item ItemObj)
        {
            _ArasUtilObj = new ArasUtil();
            _ItemToBeUpdated = ItemObj;
            _Attributes = new Dictionary<string, string>();
        }

        public void AddAttribute(string Name, string Value)
        {
            // Dictionary.Add throws ArgumentException when the same name is added twice, so each
            // attribute can be set only once per object.
            _ArasUtilObj.CheckForNull(Name, "Parameter Name is null.");
            _Attributes.Add(Name, Value);
        }

        public Item ItemToBeUpdated
        {
            get
            {
                return _ItemToBeUpdated;
            }
            set
            {
                _ItemToBeUpdated = value;
            }
        }

        public IDictionary<string, string> Attributes
        {
            get
            {
                return _Attributes;
            }
            set
            {
                _Attributes = value;
            }
        }

        public bool CreateNewVersion
        {
            get
            {
                return _CreateNewVersion;
            }
            set
            {
                _CreateNewVersion = value;
            }
        }
    }

}
