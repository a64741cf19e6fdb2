/*
 * Loads one named PwbConfiguration item from Innovator with a single AML query and turns it into
 * settings and attribute lists held in memory. The constructor runs the query, passes the result
 * to ArasUtil.CheckItem, then getConfiguration fills Description, Name, the settings dictionary
 * and the standard and user-defined attribute lists from three relationship types of that same
 * result. Callers can only read the properties, and all state is built once in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Aras.IOM;
using PwbArasCommon;

namespace PwbServerAddin.Base
{
    /// <summary>
    /// This Class does the configuration of the server side (AddIn?)
    /// It reads that info from the DB (innovator) 
    /// then the databse structure / nodes / atributes are made up here in this class
    /// </summary>
    public class Configuration
    {

         #region Fields

        private string _Name;
        private string _Description;
        /// <summary>
        /// Keyed by setting name with the default case-sensitive comparer, so "Path" and "path" are
        /// different settings.
        /// </summary>
        private Dictionary<string, String> _Settings;
        private List<StandardAttribute> _StandardAttributes;
        private List<UserDefAttribute> _UserAttributes;
        #endregion Fields

        #region Properties

        public string Name
        {
            get { return _Name; }
            private set { _Name = value; }
        }

        public string Description
        {
            get { return _Description; }
            private set { _Description = value; }
        }

        public Dictionary<string, String> Settings
        {
            get { return _Settings; }
            private set { _Settings = value; }
        }

        /// <summary>
        /// A missing name raises PwbException carrying the name, instead of the
        /// KeyNotFoundException the dictionary indexer would throw.
        /// </summary>
        public string GetSetting(string SettingName)
        {
            if (!_Settings.ContainsKey(SettingName))
            {
                throw new PwbException("Server setting '" + SettingName + "' does not exist.");
            }
            return Settings[SettingName];
        }

        public List<StandardAttribute> StandardAttributes
        {
            get { return _StandardAttributes; }
            private set { _StandardAttributes = value; }
        }

        public List<UserDefAttribute> UserAttributes
        {
            get { return _UserAttributes; }
            private set { _UserAttributes = value; }
        }

        #endregion Properties

        #region Constructor

        /// <summary>
        /// The order matters: the query result is checked before getConfiguration reads properties
        /// and relationships from it.
        /// </summary>
        public Configuration(String Name, Innovator InnovatorObj)
        {
            Item ConfigItem = getMappingConfigurationByName(Name, InnovatorObj);
            new ArasUtil().CheckItem(ConfigItem);
            getConfiguration(ConfigItem, InnovatorObj);
        }

        #endregion Constructor

        #region private methodes

        /// <summary>
        /// Read Config from Database 
        /// </summary>
        private Item getMappingConfigurationByName(String Name, Innovator innovator)
        {
            // levels='2' asks for the item together with its relationships and their related
            // items, so getConfiguration can read everything from this one result; the name is
            // XML-escaped so characters like < or & cannot break the query text.
            String strXQuery = "<AML><Item type='PwbConfiguration' levels='2' action='get'>";
            strXQuery += "<pwb_name>" + SecurityElement.Escape(Name) + "</pwb_name>";
            strXQuery += "</Item></AML>";

            Item result = innovator.applyAML(strXQuery);
            // Both "not found" and "more than one" come back as an error Item rather than an
            // exception; the constructor throws it before any property is read.
            if (result == null || result.isError())
            {
                return innovator.newError("There is no configuration item (PwbConfiguration) with name: [" + Name + "].");
            }
            // Exactly one match is required; two items with the same pwb_name yield an error item
            // rather than one of them being picked.
            if (result.getItemCount() > 1)
            {
                return innovator.newError("There are more than one configuration items (PwbConfiguration) with name: [" + Name + "].");
            }
            return result;
        }

        private void getConfiguration(Item ConfigItem, Innovator InnovatorObj)
        {
            Description = ConfigItem.getProperty("pwb_description");
            // Name is taken from pwb_type, not from the name used for the lookup, so it can differ
            // from the constructor argument.
            Name = ConfigItem.getProperty("pwb_type");
            _Settings = new Dictionary<string, String>();

            Item SettingArasItem = getRelationshipItem("PwbConfigurationToSetting", ConfigItem, InnovatorObj);

            for (int i = 0; i < SettingArasItem.getItemCount(); i++)
            {
                //get value from database and save it in local var
                Item item = SettingArasItem.getItemByIndex(i);
                // The related item at the far end of each relationship holds the setting; its
                // pwb_name and pwb_value form the entry.
                Item relatedItem = item.getRelatedItem(); // outgoing

                string aName = relatedItem.getProperty("pwb_name");
                string aValue = relatedItem.getProperty("pwb_value");

                // Duplicate setting names do not throw: the later one wins, e.g. two settings
                // named X with values 1 and 2, read in that index order, leave X = 2.
                if (_Settings.ContainsKey(aName))
                {
                    _Settings[aName] = aValue;
                }
                else
                {
                    _Settings.Add(aName, aValue);
                }
            }

            _StandardAttributes = new List<StandardAttribute>();
            _UserAttributes = new List<UserDefAttribute>();

            Item StdAttArasItem = getRelationshipItem("PwbConfigurationToStdAtt", ConfigItem, InnovatorObj);

            for (int i = 0; i < StdAttArasItem.getItemCount(); i++)
            {
                //get value from database and save it in local var
                Item item = StdAttArasItem.getItemByIndex(i);
                Item relatedItem = item.getRelatedItem(); // outgoing
                // Each related item becomes an attribute through CreateStandardAttribute called on
                // a fresh instance, and the returned object is stored.
                StandardAttribute aStandardAttribute = new StandardAttribute();
                _StandardAttributes.Add(aStandardAttribute.CreateStandardAttribute(relatedItem, InnovatorObj));
            }

            // Read and PArse userdefined Attributes

            Item UserAttArasItem = getRelationshipItem("PwbConfigurationToUserAtt", ConfigItem, InnovatorObj);

            for (int i = 0; i < UserAttArasItem.getItemCount(); i++)
            {
                //get value from database and save it in local var
                Item item = UserAttArasItem.getItemByIndex(i);
                Item relatedItem = item.getRelatedItem(); // outgoing
                UserDefAttribute aUserAttribute = new UserDefAttribute();
                _UserAttributes.Add(aUserAttribute.CreateUserAttribute(relatedItem, InnovatorObj));
            }
        }

        private Item getRelationshipItem(string itemTypeName, Item ConfigItem, Innovator innovator)
        {
            // The XPath check covers every relationship of the item, whatever its type; the
            // requested type is picked only by getRelationships from the relationships already in
            // the result.
            Item instanceItems = ConfigItem.getItemsByXPath("//Item/Relationships/Item");
            ArasUtil ArasUtilObj = new ArasUtil();
            ArasUtilObj.CheckItem(instanceItems, "Configuration.getRelationshipItem -> InstanceItems");
            return ConfigItem.getRelationships(itemTypeName);
        }

        #endregion private methodes

    }
}
