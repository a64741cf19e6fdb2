/*
 * Holds the CATIA properties of one node from a sync request. These are part number, nomenclature,
 * definition, description reference, file and archive names, user-defined attributes, and whether
 * the client marked the node modified. The constructor reads them from the request element's
 * catiaProperties child. The user-defined attributes arrive as three brace-delimited list strings
 * and are parsed into a name/value dictionary. GetResponseXmlElement writes the scalar properties
 * back as a psnNode element in the response document.
 */
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;

using PwbArasCommon;
using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions
{
    class PsnNodeForSync : NodeForSync
    {
        private string _CatiaPartNumber;
        private string _CatiaNomenclature;
        private string _CatiaDefinition;
        private string _CatiaDescriptionReference;
        private string _CatiaRevision;
        /// <summary>
        /// Created at declaration, so the dictionary exists even when parsing returns early.
        /// Callers then get it empty.
        /// </summary>
        private IDictionary<string, string> _UserDefCatiaAttrs = new Dictionary<string, string>();
        private string _CatiaFileName;
        private string _CatiaArchiveRootPartNumber;
        private string _CatiaArchiveContentFileName;
        /// <summary>
        /// True only when the request element's modified attribute is exactly "true". "True", "1"
        /// or a missing attribute (read as an empty string) give false.
        /// </summary>
        private bool _IsModified;
        
        public PsnNodeForSync(XmlElement RequestPsnNodeXmlElement, Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, 
                              ref XmlElement ResponseFunctionXmlElement, ref List<UserMessage> UserMessages, ref TempFileWriter Log) :
            base(RequestPsnNodeXmlElement, InnovatorObj, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref UserMessages, ref Log )
        {
            XmlUtil XmlUtilObj = new XmlUtil();
            XmlElement CatiaProperties = XmlUtilObj.GetFirstChildXmlElement(_RequestNodeXmlElement, "catiaProperties");
            _CatiaPartNumber = XmlUtilObj.GetNodeValueByXPath(CatiaProperties, "a[@name=\"CatiaPartNumber\"]");
            _CatiaNomenclature = XmlUtilObj.GetNodeValueByXPath(CatiaProperties, "a[@name=\"CatiaNomenclature\"]");
            _CatiaDefinition = XmlUtilObj.GetNodeValueByXPath(CatiaProperties, "a[@name=\"CatiaDefinition\"]");
            _CatiaDescriptionReference = XmlUtilObj.GetNodeValueByXPath(CatiaProperties, "a[@name=\"CatiaDescriptionReference\"]");
            // The display-name list is only checked for null. The dictionary is built from the
            // names and values lists alone.
            string UserDefCatiaUDPDisplayNamesString = XmlUtilObj.GetNodeValueByXPath(CatiaProperties, "a[@name=\"CatiaUDPDisplayNames\"]");
            string UserDefCatiaUDPNamesString = XmlUtilObj.GetNodeValueByXPath(CatiaProperties, "a[@name=\"CatiaUDPNames\"]");
            string UserDefCatiaUDPValuesString = XmlUtilObj.GetNodeValueByXPath(CatiaProperties, "a[@name=\"CatiaUDPValues\"]");
            GetUserDefinedAttributesFromXml(UserDefCatiaUDPDisplayNamesString, UserDefCatiaUDPNamesString, UserDefCatiaUDPValuesString);
            _CatiaFileName = XmlUtilObj.GetNodeValueByXPath(CatiaProperties, "a[@name=\"CatiaFileName\"]");
            _CatiaArchiveRootPartNumber = XmlUtilObj.GetNodeValueByXPath(CatiaProperties, "a[@name=\"CatiaArchiveRootPartNumber\"]");
            _CatiaArchiveContentFileName = XmlUtilObj.GetNodeValueByXPath(CatiaProperties, "a[@name=\"CatiaArchiveContentFileName\"]");
            string IsModifiedStr = RequestPsnNodeXmlElement.GetAttribute("modified");
            _Log.WriteLine("PsnNodeForSync.PsnNodeForSync -> IsModifiedStr:'" + IsModifiedStr + "'");
            if (IsModifiedStr == "true")
            {
                _IsModified = true;
            }
            else
            {
               _IsModified = false;
            }      
       }
        
        public string CatiaPartNumber
        {
            get { return _CatiaPartNumber; }
            set { _CatiaPartNumber = value; }
        }
        
        public string CatiaNomenclature
        {
            get { return _CatiaNomenclature; }
            set { _CatiaNomenclature = value; }
        }
        
        public string CatiaDefinition
        {
            get { return _CatiaDefinition; }
            set { _CatiaDefinition = value; }
        }
        
        public string CatiaDescriptionReference
        {
            get { return _CatiaDescriptionReference; }
            set { _CatiaDescriptionReference = value; }
        }
        
        /// <summary>
        /// Not read in the constructor, so it stays null until set. GetResponseXmlElement writes it
        /// either way.
        /// </summary>
        public string CatiaRevision
        {
            get { return _CatiaRevision; }
            set { _CatiaRevision = value; }
        }
        
        /// <summary>
        /// Getter only, but it hands out the live dictionary, so callers can change its contents.
        /// </summary>
        public IDictionary<string, string> UserDefCatiaAttrs
        {
            get { return _UserDefCatiaAttrs; }
        }
        
        public string CatiaFileName
        {
            get { return _CatiaFileName; }
            set { _CatiaFileName = value; }
        }
        
        public string CatiaArchiveRootPartNumber
        {
            get { return _CatiaArchiveRootPartNumber; }
            set { _CatiaArchiveRootPartNumber = value; }
        }
        
        public string CatiaArchiveContentFileName
        {
            get { return _CatiaArchiveContentFileName; }
            set { _CatiaArchiveContentFileName = value; }
        }
        
        public bool IsModified
        {
            get { return _IsModified; }
        }

        /// <summary>
        /// Neither the user-defined attributes nor the modified flag are written. The caller must
        /// append the returned element.
        /// </summary>
        public XmlElement GetResponseXmlElement()
        {
            XmlDocument XmlDoc = _ResponseFunctionXmlElement.OwnerDocument;
            XmlElement PsnNodeXmlElement = XmlDoc.CreateElement("psnNode");
            XmlElement CatiaPropertiesXmlElement = XmlDoc.CreateElement("catiaProperties");
            PsnNodeXmlElement.AppendChild(CatiaPropertiesXmlElement);
            AddPdmAttribute("CatiaPartNumber", _CatiaPartNumber, ref CatiaPropertiesXmlElement);
            AddPdmAttribute("CatiaNomenclature", _CatiaNomenclature, ref CatiaPropertiesXmlElement);
            AddPdmAttribute("CatiaDefinition", _CatiaDefinition, ref CatiaPropertiesXmlElement);
            AddPdmAttribute("CatiaDescriptionReference", _CatiaDescriptionReference, ref CatiaPropertiesXmlElement);
            AddPdmAttribute("CatiaRevision", _CatiaRevision, ref CatiaPropertiesXmlElement);
            AddPdmAttribute("CatiaFileName", _CatiaFileName, ref CatiaPropertiesXmlElement);
            AddPdmAttribute("CatiaArchiveRootPartNumber", _CatiaArchiveRootPartNumber, ref CatiaPropertiesXmlElement);
            AddPdmAttribute("CatiaArchiveContentFileName", _CatiaArchiveContentFileName, ref CatiaPropertiesXmlElement);
            return PsnNodeXmlElement;
        }
        
        private void GetUserDefinedAttributesFromXml(string UserDefAttrDisplayNames, string UserDefAttrNames, string UserDefAttrValues)
        {
            // If any of the three strings is null, the dictionary stays empty.
            if (UserDefAttrDisplayNames == null) return;
            if (UserDefAttrNames == null) return;
            if (UserDefAttrValues == null) return;
            // All leading '{' and trailing '}' characters are stripped, and each "}{" becomes a
            // NUL separator. For example, "{Mass}{Color}" becomes "Mass\0Color" and splits into
            // ["Mass", "Color"]. The separator allows no space, unlike ParseMultiQuantityString in
            // PdmAction.
            UserDefAttrNames = UserDefAttrNames.TrimStart(new char[] { '{' });
            UserDefAttrNames = UserDefAttrNames.TrimEnd(new char[] { '}' });
            UserDefAttrNames = UserDefAttrNames.Replace("}{", "\0");
            UserDefAttrValues = UserDefAttrValues.TrimStart(new char[] { '{' });
            UserDefAttrValues = UserDefAttrValues.TrimEnd(new char[] { '}' });
            UserDefAttrValues = UserDefAttrValues.Replace("}{", "\0");
            string[] NamesSplit = UserDefAttrNames.Split(new char[] { '\0' });
            string[] ValuesSplit = UserDefAttrValues.Split(new char[] { '\0' });
            // A count mismatch drops every attribute and is only logged, so two names and three
            // values add nothing. Two empty strings still match and add one entry with an empty
            // name and an empty value.
            if (NamesSplit.Length != ValuesSplit.Length)
            {
                _Log.WriteLine("PsnNodeForSync.GetUserDefinedAttributesFromXml -> array lengths not equal:'" + NamesSplit.Length + "'/'" + ValuesSplit.Length + "' !");
                return;
            }
            for (int Loop = 0; Loop < NamesSplit.Length; Loop++)
            {
                string Name = NamesSplit[Loop];
                string Value = ValuesSplit[Loop];
                // For a duplicate name the first occurrence wins. Later ones are logged and
                // skipped.
                if (_UserDefCatiaAttrs.ContainsKey(Name))
                {
                    _Log.WriteLine("PsnNodeForSync.GetUserDefinedAttributesFromXml -> attribute '" + Name + "' already exists, ignoring it");
                    continue;
                }
                _UserDefCatiaAttrs.Add(Name, Value);
            }
        }
    }
}
