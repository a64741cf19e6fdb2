/*
 * Looks up Innovator Property definitions by item type and property name, caches them per
 * instance, and uses them to answer type questions and to check string values against their stored
 * length. GetProperty is the single entry to the cache, a two-level dictionary keyed by item type
 * and then property name. It queries the server only on a miss. IsItemProperty,
 * GetPropertyDataSourceType and CheckProperty all go through it, so each property of a type is
 * queried at most once for as long as this object lives.
 */
using System;
using System.Collections.Generic;
using PwbArasCommon;
using Aras.IOM;

namespace PwbServerAddin.Base
{
    public class PdmTypeInfo
    {
        protected Innovator _InnovatorObj;
        protected ArasUtil _ArasUtilObj;
        /// <summary>
        /// This class adds entries to the cache but never removes them.
        /// </summary>
        protected IDictionary<string, IDictionary<string, Item>> _PropertiesInfo;

        public PdmTypeInfo(Innovator InnovatorObj)
        {
            _InnovatorObj = InnovatorObj;
            _ArasUtilObj = new ArasUtil();
            _PropertiesInfo = new Dictionary<string, IDictionary<string, Item>>();
        }

        private Item GetPropertyInternal(Innovator InnovatorObj, string ItemType, string PropName)
        {
            Item it = InnovatorObj.getItemByKeyedName("ItemType", ItemType);
            _ArasUtilObj.CheckItem(it);

            Item propertyQuery = InnovatorObj.newItem("Property", "get");
            propertyQuery.setProperty("source_id", it.getID());
            propertyQuery.setProperty("name", PropName);
            Item propertyInfo = propertyQuery.apply();
            // An error with code "0" is replaced by a clearer error naming the property and item
            // type; other errors pass through unchanged.
            if (propertyInfo.isError() && propertyInfo.getErrorCode() == "0")
            {
                return InnovatorObj.newError("Property '" + PropName + "' not found for item type '" + ItemType + "'.");
            }
            return propertyInfo;
        }

        public Item GetProperty(Innovator InnovatorObj, string ItemType, string PropName)
        {
            IDictionary<string, Item> properties = null;
            // The inner dictionary for a type is created on first use, so a later miss on that
            // type needs only the property query.
            if (!_PropertiesInfo.TryGetValue(ItemType, out properties))
            {
                properties = new Dictionary<string, Item>();
                _PropertiesInfo.Add(ItemType, properties);
            }
            Item propertyItem = null;
            if (!properties.TryGetValue(PropName, out propertyItem))
            {
                propertyItem = GetPropertyInternal(InnovatorObj, ItemType, PropName);
                _ArasUtilObj.CheckItem(propertyItem);
                properties.Add(PropName, propertyItem);
            }
            return propertyItem;
        }

        public bool IsItemProperty(Innovator InnovatorObj, string ItemType, string PropName)
        {
            Item propItem = GetProperty(InnovatorObj, ItemType, PropName);
            string type = propItem.getProperty("data_type");
            return "item" == type;
        }

        public string GetPropertyDataSourceType(Innovator InnovatorObj, string ItemType, string PropName)
        {
            Item propItem = GetProperty(InnovatorObj, ItemType, PropName);
            // Reads the name attribute on the data_source element rather than that element's
            // value.
            string dataSource = propItem.getPropertyAttribute("data_source", "name");
            return dataSource;
        }

        /// <summary>
        /// Returns true when the value fits or no check applies. Returns false with ErrorObj set
        /// when a string value is too long.
        /// </summary>
        public bool CheckProperty(Item TargetObj, string PropName, string PropValue, IDictionary<string, string> Attributes, out Item ErrorObj)
        {
            _ArasUtilObj.CheckItem(TargetObj);
            _ArasUtilObj.CheckForNull(PropName);
            ErrorObj = null;

            // A null value passes before any server lookup is made.
            if (PropValue == null)
            {
                // nothing to check here
                return true;
            }

            // get property info
            Item propItem = GetProperty(_InnovatorObj, TargetObj.getType(), PropName);
            _ArasUtilObj.CheckItem(propItem);

            string dataType = propItem.getProperty("data_type");

            // Only string properties have their length checked; any other data type passes.
            if ("string" != dataType)
            {
                // nothing to do here
                return true;
            }

            string lengthStr = propItem.getProperty("stored_length");
            // stored_length is parsed as an integer, so with a limit of 32 a 33-character value
            // fails.
            int length = Int32.Parse(lengthStr);
            if (PropValue.Length > length)
            {
                string attrs = "";
                // The message lists the other attributes as (key ,"value") pairs, leaving out the
                // checked property because it already appears in the message.
                foreach (KeyValuePair<string, string> attr in Attributes)
                {
                    if (attr.Key != PropName)
                    {
                        attrs += "(" + attr.Key + " ,\"" + attr.Value + "\")";
                    }
                }
                attrs = "[" + attrs + "]";

                ErrorObj = _InnovatorObj.newError("String exceeds the property length. Type: [" + TargetObj.getType() +
                    "], Property: [" + PropName + "], Value: [" + PropValue + "], Length: [" + length + "], Attributes: " + attrs);
                return false;
            }

            return true;
        }
    }
}
