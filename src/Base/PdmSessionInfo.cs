/*
 * Builds a per-session table of string settings at construction and serves it through typed
 * getters. The constructor loads the configuration item named by the PwbConfigurationItemName
 * value, which defaults to "Configuration", and Init then fills the table. Most keys take the
 * configured setting of the same or a mapped name and fall back to a fixed default, while
 * attribute mappings are encoded as "InnovatorName|Direction|ReferencedType" strings. The getters
 * read the table by key and parse booleans and numbers on every call, so a malformed configured
 * value surfaces only when its getter runs. Promote state pairs and users fetched by id are cached
 * lazily in separate dictionaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;
using PwbArasCommon;
using Aras.IOM;
using System.Net;

namespace PwbServerAddin.Base
{
    internal class PdmSessionInfo
    {
        /// <summary>
        /// Lowercase strings stored for flags; Boolean.Parse in the getters accepts them.
        /// </summary>
        private const string TRUE = "true";
        private const string FALSE = "false";

        private ArasUtil _ArasUtilObj = new ArasUtil();
        private Innovator _InnovatorObj;
        /// <summary>
        /// Maps setting name to value. It is filled once in Init and returned as the live instance
        /// by GetSessionInfoDictionary, and a value may be null where its default is null.
        /// </summary>
        private Dictionary<string, string> _SessionInfoHashtable; 
        private TempFileWriter _Log;
        private PdmTypeInfo _PdmTypeInfoObj;
        /// <summary>
        /// User items by id, filled by GetUserById.
        /// </summary>
        private Dictionary<string, Item> _UserCache;
        private Configuration _ActiveConfigurationObj;
        /// <summary>
        /// Maps promote source state to target state; it stays null until
        /// GetLifecycleStatesForPromote first runs.
        /// </summary>
        private Dictionary<string, string> _LifecycleStateHashtable;

        public PdmSessionInfo(Innovator InnovatorObj, ref TempFileWriter Log)
        {
            _Log = Log;
            _InnovatorObj = InnovatorObj;
            _PdmTypeInfoObj = new PdmTypeInfo(_InnovatorObj);
            _UserCache = new Dictionary<string, Item>();

            // Must exist before Init, which only adds to it.
            _SessionInfoHashtable = new Dictionary<string, string>();
            Init(InnovatorObj, ref Log);
        }    

        /// <summary>
        /// Every entry is added with Dictionary.Add, so a key produced twice throws
        /// ArgumentException and aborts construction. For example, a user attribute whose
        /// InnovatorName equals a fixed key such as "PdmPartClass" would do this.
        /// </summary>
        private void Init(Innovator InnovatorObj, ref TempFileWriter Log)
        {
            // ###########################################################################################################################
            // CONFIGURATION
            // ###########################################################################################################################

            string pwbConfigurationItemName = _ArasUtilObj.GetValueByName("PwbConfigurationItemName", _InnovatorObj);
            // Null and empty both fall back to the default configuration item name.
            if (String.IsNullOrEmpty(pwbConfigurationItemName))
            {
                pwbConfigurationItemName = "Configuration";
            }
            _SessionInfoHashtable.Add("PwbConfigurationItemName", pwbConfigurationItemName);

            // Must be loaded before any GetActiveConfigSetting call below, because that method
            // reads its Settings.
            _ActiveConfigurationObj = new Configuration(pwbConfigurationItemName, _InnovatorObj);

            // ###########################################################################################################################
            // ###########################################################################################################################

            // User information
            string userIsStandardPartAdmin;
            // Stored as "true" or "false" from the CanChangeLibFlag check against the LibAdmin
            // setting.
            userIsStandardPartAdmin = _ArasUtilObj.CanChangeLibFlag(_InnovatorObj, GetActiveConfigSetting("LibAdmin")) ? TRUE : FALSE;
            _SessionInfoHashtable.Add("UserIsStandardPartAdmin", userIsStandardPartAdmin);

            string showCreateDialogsDuringUpdate = GetActiveConfigSetting("ShowCreateDialogsDuringUpdate");
            // Any configured value other than exactly "true", including "True", is normalized to
            // "false", and a missing setting also stores "false".
            if (showCreateDialogsDuringUpdate != null)
            {
                if (showCreateDialogsDuringUpdate != TRUE){showCreateDialogsDuringUpdate = FALSE;}
            }
            _SessionInfoHashtable.Add("showCreateDialogsDuringUpdate", showCreateDialogsDuringUpdate == null ? FALSE : showCreateDialogsDuringUpdate);

            // SessionInfoName / ConfigItemAttrName / Default-Value 
            AddToSessionInfoHashtable("keyAttribute", "OBID");
            AddToSessionInfoHashtable("classAttribute", "Class");

            AddToSessionInfoHashtable("relationshipAttribute", "Relationship");
            AddToSessionInfoHashtable("leftRelationshipAttribute", "Left");
            AddToSessionInfoHashtable("rightRelationshipAttribute", "Right");
            AddToSessionInfoHashtable("leftRelationClassAttribute", "Class1");
            AddToSessionInfoHashtable("rightRelationClassAttribute", "Class2");

            string attrValue = GetActiveConfigSetting("UseBomPartStructure");
            // The opposite rule applies here: only exactly "false" turns the feature off, and a
            // missing or any other value gives "true". MultiQuantityRelationAllowed then defaults
            // to the same value.
            if (attrValue == null || attrValue != FALSE){attrValue = TRUE;}
            _SessionInfoHashtable.Add("UseBomPartStructure", attrValue);
            AddToSessionInfoHashtable("MultiQuantityRelationAllowed", attrValue);
            AddToSessionInfoHashtable("NonBomFilesAllowed", FALSE);

            AddToSessionInfoHashtable("BomPartStructRelType", "Part BOM");
            AddToSessionInfoHashtable("CatiaDocStructRelType", "/CAD Structure/Structure");

            AddToSessionInfoHashtable("CatiaDocStructSubClass", "Structure");
            AddToSessionInfoHashtable("CatiaDocStructMainClass", "CAD Structure");
            AddToSessionInfoHashtable("CatiaDocAuthoringTool", "CATIA");

            // GetMultiExpandChunkSize reads this with int.Parse, so a configured value must be an
            // integer string.
            AddToSessionInfoHashtable("MultiExpandChunkSize", "10");
            AddToSessionInfoHashtable("PreLoadPdmNodeData", TRUE);
            AddToSessionInfoHashtable("IsCreateNewVersionForced", FALSE);
            AddToSessionInfoHashtable("VersioningEnabled", TRUE);
            AddToSessionInfoHashtable("VersioningBOMObjectsDisabled", TRUE);
            AddToSessionInfoHashtable("UseDesignTables", FALSE);

            // These four take their values from settings with different names, such as
            // FileServiceProtocol. The host defaults to the local machine's DNS host name.
            AddToSessionInfoHashtable("FileServiceRequestTarget_Protocol", "FileServiceProtocol", "http");
            AddToSessionInfoHashtable("FileServiceRequestTarget_Host", "FileServiceHost", Dns.GetHostName());
            AddToSessionInfoHashtable("FileServiceRequestTarget_Port", "FileServicePort", "80");
            AddToSessionInfoHashtable("FileServiceRequestTarget_WebAppRoot", "FileServiceWebAppRoot", "InnovatorServer");

            AddToSessionInfoHashtable("isFcsEnabled", TRUE);
            AddToSessionInfoHashtable("UpdatePdmFileDataBeforeDownload", FALSE);

            // CATIA attributes
            AddToSessionInfoHashtable("CatiaTrafoAttr", "pwb_transformation_matrix");
            AddToSessionInfoHashtable("CatiaInstanceNameAttribute", "pwb_catia_instance_name");
            AddToSessionInfoHashtable("CatiaInstanceDescriptionAttribute", "pwb_catia_instance_description");
            AddToSessionInfoHashtable("CatiaDocStructTrafoAttr", "pwb_transformation_matrix");
            AddToSessionInfoHashtable("CatiaDocStructInstanceNameAttribute", "pwb_catia_instance_name");
            AddToSessionInfoHashtable("CatiaDocStructInstanceDescriptionAttribute", "pwb_catia_instance_description");

            // The two value entries default to null, so their getters can return null.
            AddToSessionInfoHashtable("CadStandardPartAttribute", "CadStandardPartAttributeName", "pwb_libflag");
            AddToSessionInfoHashtable("PartStandardPartAttribute", "PartStandardPartAttributeName", "classification");
            AddToSessionInfoHashtable("CadStandardPartAttributeValue", "CadStandardPartAttributeValue", null);
            AddToSessionInfoHashtable("PartStandardPartAttributeValue", "PartStandardPartAttributeValue", null);

            AddToSessionInfoHashtable("catiaPartNumberAttribute", "PartNumberAttr", "item_number");
            AddToSessionInfoHashtable("PdmBomInstanceClass", "BOM Instance");
            AddToSessionInfoHashtable("PdmPartClass", "Part");
            AddToSessionInfoHashtable("DefaultPdmPartClass", "/Part/Assembly");
            AddToSessionInfoHashtable("BomQuantityAttr", "quantity");
            AddToSessionInfoHashtable("CatiaCadFileEnvironmentAttr", "description");
            AddToSessionInfoHashtable("CatiaCadFilePartNumberAttr", "CadDocNumberAttr", "item_number");
            AddToSessionInfoHashtable("PwbPartToCadDocRelation", "Part CAD");

            AddToSessionInfoHashtable("ExecuteResultClassAttribute", "itname");

            // These two keys exist only when configured; otherwise GetSessionInfoAttribute throws
            // for them.
            string initialVersionPart = GetActiveConfigSetting("InitialVersionPart");
            if (initialVersionPart != null)
            {
                _SessionInfoHashtable.Add("InitialPwbVersionPart", initialVersionPart);
            }

            string initialVersionCadDoc = GetActiveConfigSetting("InitialVersionCadDoc");
            if (initialVersionCadDoc != null)
            {
                _SessionInfoHashtable.Add("InitialPwbVersionFile", initialVersionCadDoc);
            }

            // The type paths are derived from the main class; with "CAD", CATPartType defaults to
            // "/CAD/Mechanical/Part".
            string mainClass = "CAD";
            AddToSessionInfoHashtable("CatiaFileType", mainClass);
            AddToSessionInfoHashtable("CATPartType", "/" + mainClass + "/Mechanical/Part");
            AddToSessionInfoHashtable("CATProductType", "/" + mainClass + "/Mechanical/Assembly");
            AddToSessionInfoHashtable("CATDrawingType", "/" + mainClass + "/Mechanical/Drawing");
            AddToSessionInfoHashtable("CATCgrType", "/" + mainClass + "/cgr");
            AddToSessionInfoHashtable("CATDesignTableType", "/" + mainClass + "/CATDesignTable");
            AddToSessionInfoHashtable("CMIArchiveType", "/" + mainClass + "/CMIArchive");

            AddToSessionInfoHashtable("CatiaArchiveRootPartNumber", "pwb_catia_arc_root_part_number");
            AddToSessionInfoHashtable("CatiaArchiveContentFileName", "pwb_catia_arc_content_file_name");

            // The default holds two extensions separated by '|'.
            AddToSessionInfoHashtable("CreateThumbnailsFromTypes", ".CATPart|.CATDrawing");

            string catiaDataModel = "CT5";
            AddToSessionInfoHashtable("catiaDocumentDataModel", catiaDataModel);

            AddToSessionInfoHashtable("PwbCadDocToFileRelation", "-");
            // CATIA format
            AddToSessionInfoHashtable("CATProductCheckInOutFormat", "-");
            AddToSessionInfoHashtable("CATPartCheckInOutFormat", "-");
            AddToSessionInfoHashtable("CATDrawingCheckInOutFormat", "-");
            AddToSessionInfoHashtable("CMIArchiveCheckInOutFormat", "-");
            AddToSessionInfoHashtable("CATCgrCheckInOutFormat", "-");
            AddToSessionInfoHashtable("CATDesignTableCheckInOutFormat", "-");

            AddToSessionInfoHashtable("CreateNewVersionPwbInfoAttribute", "PwbCreateNewVersion");
            AddToSessionInfoHashtable("CreatedNewRevisionPwbInfoAttribute", "PwbCreatedNewRevision");

            // Standardattributes
            string standardAttributes = "";
            // Builds a comma list of CATIA names and stores each name's mapping string under that
            // name. For example, two attributes named X and Y give "X,Y" plus entries X and Y. An
            // unknown direction or relation type in the configuration throws here.
            for (int j = 0; j < _ActiveConfigurationObj.StandardAttributes.Count; j++)
            {
                var standardAttribute = _ActiveConfigurationObj.StandardAttributes[j];
                var catiaAttrName = TransformAttrMappingCatiaNameString(standardAttribute.CatiaName);
                standardAttributes += catiaAttrName;
                standardAttributes += j < _ActiveConfigurationObj.StandardAttributes.Count - 1 ? "," : "";
                _SessionInfoHashtable.Add(catiaAttrName, GetAttrMappingConfigString(standardAttribute));
            }

            // The key is omitted when the configuration has no standard attributes.
            if (standardAttributes != "")
            { 
                _SessionInfoHashtable.Add("CatiaStandardAttributes", standardAttributes);
            }

            // UserAttributes
            string udpNames = String.Empty;
            string udpDisplayNames = String.Empty;
            // User attributes are keyed by their Innovator name, while the two comma lists pair
            // each Innovator name with its CATIA label by position.
            for (int j = 0; j < _ActiveConfigurationObj.UserAttributes.Count; j++)
            {
                var userAttribute = _ActiveConfigurationObj.UserAttributes[j];
                udpNames += userAttribute.InnovatorName;
                udpNames += j < _ActiveConfigurationObj.UserAttributes.Count - 1 ? "," : "";

                udpDisplayNames += userAttribute.CatiaLabel;
                udpDisplayNames += j < _ActiveConfigurationObj.UserAttributes.Count - 1 ? "," : "";

                _SessionInfoHashtable.Add(userAttribute.InnovatorName, GetAttrMappingConfigString(userAttribute));
            }

            if (udpNames != string.Empty)
            {
                _SessionInfoHashtable.Add("CatiaUDPNames", udpNames);
                _SessionInfoHashtable.Add("CatiaUDPDisplayNames", udpDisplayNames);
            }

            // lifecyle
            AddToSessionInfoHashtable("PromoteSourceStates", "Preliminary|In Review");
            AddToSessionInfoHashtable("PromoteTargetStates", "In Review|Released");
        }

        private void AddToSessionInfoHashtable(string SessionInfoSettingAttrName, string DefaultValue)
        {
            AddToSessionInfoHashtable(SessionInfoSettingAttrName, SessionInfoSettingAttrName, DefaultValue);
        }

        /// <summary>
        /// Any non-null configured value wins, even an empty string; only null takes DefaultValue.
        /// </summary>
        private void AddToSessionInfoHashtable(string SessionInfoSettingAttrName, string ConfigAttrName, string DefaultValue)
        {
            string SettingValue = GetActiveConfigSetting(ConfigAttrName);
            if (SettingValue == null)
            {
                _SessionInfoHashtable.Add(SessionInfoSettingAttrName, DefaultValue);
            }
            else
            {
                _SessionInfoHashtable.Add(SessionInfoSettingAttrName, SettingValue);
            }
        }

        /// <summary>
        /// Returns null for a name absent from the active configuration's Settings.
        /// </summary>
        public string GetActiveConfigSetting(string SettingAttrName)
        {
            string value;
            if (!_ActiveConfigurationObj.Settings.TryGetValue(SettingAttrName, out value))
            {
                return null;
            } 
             
            return value;
        }

        /// <summary>
        /// For example, Innovator name "item_number", direction "Catia -&gt; Innovator" and
        /// relation type "CAD" give "item_number|CadToPdm|File". The three mapping getters near the
        /// end split this string again.
        /// </summary>
        private string GetAttrMappingConfigString(Attribute ConfigAttrObj)
        {
            // ArasAttrName | UpdateDirection | ReferencedType
            string result = ConfigAttrObj.InnovatorName + "|";
            result += TransformAttrMappingDirectionString(ConfigAttrObj.Direction) + "|";
            result += TransformAttrMappingPdmItemString(ConfigAttrObj.RelationType);

            return result;
        }

        /// <summary>
        /// Renames one configured CATIA name and passes all others through unchanged.
        /// </summary>
        private string TransformAttrMappingCatiaNameString(string StringFromPwbConfigItem)
        {
            switch (StringFromPwbConfigItem)
            {
                case "CatiaReferenceDescription":
                    return "CatiaDescriptionReference";
                default:
                    return StringFromPwbConfigItem;
            }
        }

        /// <summary>
        /// Decodes the middle field of the attribute's mapping: PdmToCad gives false, while
        /// CadToPdm and the empty two-way value give true. Any other value throws. It also throws
        /// if the attribute has no entry or if its mapping does not split into three fields.
        /// </summary>
        public bool IsAttrMappingDirectionToAras(string CatiaAttributeName)
        {
            string updateDirection = GetAttrUpdateDirection(CatiaAttributeName);
            switch (updateDirection)
            {
                case "PdmToCad":
                    return false;
                case "CadToPdm":
                    return true;
                case "":
                    return true;
                default:
                    throw new PwbArasCommon.PwbException("PdmSessionUtil.TransformAttrMappingDirectionString -> invalid input string '" + updateDirection + "' !");
            }
        }

        /// <summary>
        /// Maps the three configuration labels to the codes stored in mapping strings; the two-way
        /// label becomes the empty string.
        /// </summary>
        private string TransformAttrMappingDirectionString(string StringFromPwbConfigItem)
        {
            switch (StringFromPwbConfigItem)
            {
                case "Catia <- Innovator":
                    return "PdmToCad";
                case "Catia -> Innovator":
                    return "CadToPdm";
                case "Catia < - > Innovator":
                    return "";
                default:
                    throw new PwbArasCommon.PwbException("PdmSessionUtil.TransformAttrMappingDirectionString -> invalid input string '" + StringFromPwbConfigItem + "' !");
            }
        }

        /// <summary>
        /// "CAD" becomes "File", the reference type that UpdateObject turns back into the CATIA
        /// file type.
        /// </summary>
        private string TransformAttrMappingPdmItemString(string StringFromPwbConfigItem)
        {
            switch (StringFromPwbConfigItem)
            {
                case "Part":
                    return "Part";
                case "CAD":
                    return "File";
                default:
                    throw new PwbArasCommon.PwbException("PdmSessionUtil.TransformAttrMappingPdmItemString -> invalid input string '" + StringFromPwbConfigItem + "' !");
            }
        }

        /// <summary>
        /// Returns the internal dictionary itself, so changes made through it are seen by every
        /// getter.
        /// </summary>
        public IDictionary<string, string> GetSessionInfoDictionary()
        {
            return _SessionInfoHashtable;
        }

        /// <summary>
        /// Compares the raw relation type from the configuration ("Part" or "CAD") with the
        /// CatiaFileType entry. With the default "CAD", this is true when any standard or user
        /// mapping targets CAD.
        /// </summary>
        public bool ConfigHasFileAttributeMapping()
        {
            string FileType = GetCatiaFileType();

            return _ActiveConfigurationObj.StandardAttributes.Exists(sa => sa.RelationType == FileType)
                || _ActiveConfigurationObj.UserAttributes.Exists(ua => ua.RelationType == FileType);
        }

        public bool IsUserStandardPartAdmin()
        {
           // Boolean getters like this one index the table directly and parse it on each call. A
           // missing key throws KeyNotFoundException, and a value other than true or false, in any
           // letter case, throws FormatException.
           string value = GetSessionInfoDictionary()["UserIsStandardPartAdmin"];
           bool result = Boolean.Parse(value);

           return result;
        }
        
        public bool ShowCreateDialogsDuringUpdate()
        {
            string value = GetSessionInfoDictionary()["showCreateDialogsDuringUpdate"];
            bool result = Boolean.Parse(value);

            return result;
        }

        public bool IsCatiaFileType(string PdmClass)
        {
            string mainCatiaClass = GetSessionInfoDictionary()["CatiaFileType"];
            bool result = PdmClass == mainCatiaClass;

            return result;
        }

        public bool UseBomPartStructure()
        {
            string value = GetSessionInfoDictionary()["UseBomPartStructure"];
            bool result = Boolean.Parse(value);

            return result;
        }

        public bool IsMultiQuantityRelationAllowed()
        {
            string value = GetSessionInfoDictionary()["MultiQuantityRelationAllowed"];
            bool result = Boolean.Parse(value);

            return result;
        }
        
        public bool IsCreateNewVersionForced()
        {
            string value = GetSessionInfoDictionary()["IsCreateNewVersionForced"];
            bool result = Boolean.Parse(value);

            return result;
        }

        public bool IsVersioningEnabled()
        {
            string value = GetSessionInfoDictionary()["VersioningEnabled"];
            return Boolean.Parse(value);
        }


        public bool IsBomVersioningDisabled()
        {
            string value = GetSessionInfoDictionary()["VersioningBOMObjectsDisabled"];
            return Boolean.Parse(value);
        }

        public bool IsPreLoadPdmNodeData()
        {
            string value = GetSessionInfoDictionary()["PreLoadPdmNodeData"];
            bool result = Boolean.Parse(value);

            return result;
        }

        public int GetMultiExpandChunkSize()
        {
            string value = GetSessionInfoDictionary()["MultiExpandChunkSize"];
            int result = int.Parse(value);

            return result;
        }

        public string GetPwbConfigItemName()
        {
            return GetSessionInfoDictionary()["PwbConfigurationItemName"];
        }

        public string GetPartToCadDocRelation()
        {
            return GetSessionInfoDictionary()["PwbPartToCadDocRelation"];
        }

        public string GetCatiaFileType()
        {
            return GetSessionInfoDictionary()["CatiaFileType"];
        }

        /// <summary>
        /// For example, "CAD" and "CMIArchive" give "/CAD/CMIArchive", which matches the default
        /// CMIArchiveType.
        /// </summary>
        public bool IsCMIArchiveType(string PdmMainClass, string PdmSubClass)
        {
            string pdmClass = "/" + PdmMainClass + "/" + PdmSubClass;
            string archiveType = GetSessionInfoDictionary()["CMIArchiveType"];
            bool result = pdmClass == archiveType;

            return result;
        }

        // PWB-Server-Settings
        public string GetCatiaTrafoAttr()
        {
            return GetSessionInfoDictionary()["CatiaTrafoAttr"];
        }

        public string GetCatiaInstanceNameAttr()
        {
            return GetSessionInfoDictionary()["CatiaInstanceNameAttribute"];
        }

        public string GetCatiaInstanceDescAttr()
        {
            return GetSessionInfoDictionary()["CatiaInstanceDescriptionAttribute"];
        }

        public string GetCatiaDocStructTrafoAttr()
        {
            return GetSessionInfoDictionary()["CatiaDocStructTrafoAttr"];
        }

        public string GetCatiaDocStructInstanceNameAttr()
        {
            return GetSessionInfoDictionary()["CatiaDocStructInstanceNameAttribute"];
        }

        public string GetCatiaDocStructInstanceDescAttr()
        {
            return GetSessionInfoDictionary()["CatiaDocStructInstanceDescriptionAttribute"];
        }


        public string GetCatiaDocStructSubClass()
        {
            return GetSessionInfoDictionary()["CatiaDocStructSubClass"];
        }

        public string GetCatiaDocStructMainClass()
        {
            return GetSessionInfoDictionary()["CatiaDocStructMainClass"];
        }

        public string GetCatiaDocAuthoringTool()
        {
            return GetSessionInfoDictionary()["CatiaDocAuthoringTool"];
        }

        public string GetArasBomInstanceType()
        {
            return GetSessionInfoDictionary()["PdmBomInstanceClass"];
        }

        public string GetArasBomRelationType()
        {
            return GetSessionInfoDictionary()["BomPartStructRelType"];
        }

        public string GetArasBomObjectType()
        {
            return GetSessionInfoDictionary()["PdmPartClass"];
        }

        public string GetArasBomQuantityAttr()
        {
            return GetSessionInfoDictionary()["BomQuantityAttr"];
        }

        public string GetCadFileCatiaEnvAttr()
        {
            return GetSessionInfoDictionary()["CatiaCadFileEnvironmentAttr"];
        }

        public string GetBomPartNumberAttr()
        {
            return GetSessionInfoDictionary()["catiaPartNumberAttribute"];
        }

        public string GetCadFilePartNumberAttr()
        {
            return GetSessionInfoDictionary()["CatiaCadFilePartNumberAttr"];
        }

        private string GetCadStdAttr()
        {
            return GetSessionInfoDictionary()["CadStandardPartAttribute"];
        }

        private string GetBomObjectStdAttr()
        {
            return GetSessionInfoDictionary()["PartStandardPartAttribute"];
        }

        public string GetDocStructRelationType()
        {
            return GetSessionInfoDictionary()["CatiaDocStructRelType"];
        }

        /// <summary>
        /// Chooses by object type: the PdmPartClass value selects the part attribute, the
        /// CatiaFileType value selects the CAD attribute, and anything else gives null. The part
        /// check runs first, so it wins if both entries are equal.
        /// </summary>
        public string GetStdPartAttr(string ObjectType)
        {
            string result = null;

            if (ObjectType == GetArasBomObjectType())
            {
                result = GetBomObjectStdAttr();
            }
            else if (ObjectType == GetCatiaFileType())
            {
                result = GetCadStdAttr();
            }
            else
            {
                result = null;
            }

            return result;
        }

        /// <summary>
        /// Uses the same selection as GetStdPartAttr; either result can be null, since both value
        /// entries default to null.
        /// </summary>
        public string GetStdPartAttrValue(string ObjectType)
        {
            string result = null;

            if (ObjectType == GetArasBomObjectType())
            {
                result = GetSessionInfoDictionary()["PartStandardPartAttributeValue"];
            }
            else if (ObjectType == GetCatiaFileType())
            {
                result = GetSessionInfoDictionary()["CadStandardPartAttributeValue"];
            }
            else
            {
                result = null;
            }

            return result;
        }

        /// <summary>
        /// Builds the map once and hands out the same cached dictionary afterwards. With the
        /// defaults, "Preliminary|In Review" and "In Review|Released" give Preliminary→In Review
        /// and In Review→Released. Lists of different lengths, or a repeated source state, throw
        /// PwbException.
        /// </summary>
        public void GetLifecycleStatesForPromote(out Dictionary<string, string> LifecycleStates)
        {
            if (_LifecycleStateHashtable == null)
            {
                _LifecycleStateHashtable = new Dictionary<string, string>();

                string PromoteSourceStates = GetSessionInfoDictionary()["PromoteSourceStates"];
                string[] lifecycleStateSource = PromoteSourceStates.Split('|');

                string PromoteTargetStates = GetSessionInfoDictionary()["PromoteTargetStates"];
                string[] lifecycleStateTarget = PromoteTargetStates.Split('|');

                if (lifecycleStateSource.Length != lifecycleStateTarget.Length)
                {
                    throw new PwbArasCommon.PwbException("PdmSessionInfo.GetPromoteStates -> different lengths (" + lifecycleStateSource.Length + " / " + lifecycleStateTarget.Length + ") !");
                }

                for (int j = 0; j < lifecycleStateSource.Length; ++j )
                {
                    string source = lifecycleStateSource[j];
                    if (_LifecycleStateHashtable.ContainsKey(source))
                    {
                        throw new PwbArasCommon.PwbException("PdmSessionInfo.GetPromoteStates -> promote source state '" + source + "' already exists !");
                    }

                    _LifecycleStateHashtable.Add(source, lifecycleStateTarget[j]);
                }
            }
            LifecycleStates = _LifecycleStateHashtable;
        }

        public bool SessionInfoContainsAttr(string AttributeName)
        {
            return GetSessionInfoDictionary().ContainsKey(AttributeName);
        }

        public string GetSessionInfoAttribute(string AttributeName)
        {         
            if(!SessionInfoContainsAttr(AttributeName))
            {
                throw new PwbArasCommon.PwbException("Server configuration attribute \"" + AttributeName + "\" does not exist!"); 
            }
            return GetSessionInfoDictionary()[AttributeName];
        }

        /// <summary>
        /// Splits the mapping string on '|' and needs exactly three fields. An Innovator name
        /// containing '|', or a non-mapping key such as "PdmPartClass", therefore throws.
        /// </summary>
        public string GetAttrUpdateDirection(string AttributeName)
        {
            string attr = GetSessionInfoAttribute(AttributeName);
            string[] parts = attr.Split('|');
            if(parts.Length == 3)
            {
                return parts[1];
            }
            throw new PwbArasCommon.PwbException("PdmSessionUti.GetAttrUpdateDirection ('" + AttributeName + "') -> Wrong Number of Arguments (" + parts.Length + ") in mapping string");
        }

        /// <summary>
        /// Field 0 of the mapping string, under the same three-field rule.
        /// </summary>
        public string GetMappedAttrName(string AttributeName)
        {
            string attr = GetSessionInfoAttribute(AttributeName);
            string[] parts = attr.Split('|');
            if (parts.Length == 3)
            {
                return parts[0];
            }
            throw new PwbArasCommon.PwbException("PdmSessionUti.GetMappedAttrName ('" + AttributeName + "') -> Wrong Number of Arguments (" + parts.Length + ") in mapping string");
        }

        /// <summary>
        /// Field 2, which is "Part" or "File", under the same three-field rule.
        /// </summary>
        public string GetReferencedType(string AttributeName)
        {
            string attr = GetSessionInfoAttribute(AttributeName);
            string[] parts = attr.Split('|');
            if (parts.Length == 3)
            {
                return parts[2];
            }
            throw new PwbArasCommon.PwbException("PdmSessionUti.GetReferencedType ('" + AttributeName + "') -> Wrong Number of Arguments (" + parts.Length + ") in mapping string");
        }

        private void WriteLine(string StringToWrite)
        {
            if (_Log != null)
            {
                _Log.WriteLine(StringToWrite);
            }
        }

        public PdmTypeInfo GetTypeInfo()
        {
            return _PdmTypeInfoObj;
        }

        /// <summary>
        /// Fetches a User on first request and reuses it afterwards; the item is cached only after
        /// CheckItem returns for it.
        /// </summary>
        public Item GetUserById(string UserId)
        {
            Item result = null;
            if(!_UserCache.TryGetValue(UserId, out result))
            {
                result = _InnovatorObj.getItemById("User", UserId);
                _ArasUtilObj.CheckItem(result, "Object of type User does not exist.");
                _UserCache.Add(UserId, result);
            }
            return result;
        }

    }
}
