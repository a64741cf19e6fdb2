/*
 * Wraps one persistent Aras item, which may be a part, a CAD document or a file, and carries the
 * operations the server add-in performs on it: attribute updates, new generations and revisions,
 * lock, unlock, promote, delete and purge. It also writes the PwbInfo attributes that describe the
 * object in the response XML. The update and versioning methods return a new PdmObject built
 * around the item the server answers with, so callers must continue with the returned object.
 * PerformAction is the hub for the lifecycle actions. For a BOM part it expands the part-to-CAD
 * relation and, with BOM part structure on, repeats lock, unlock, delete, promote or revise on
 * each related CAD document before or after acting on the part itself. Successful results are
 * appended to the ListOfChanged* lists of the object the action was called on, and the
 * CreateNewVersion and CreatedNewRevision flags are mirrored into PwbInfo attributes each time
 * they are set.
 */
namespace PwbServerAddin.Base
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Aras.IOM;
    using static ArasUtil;
    using PwbArasCommon;
    using System.Collections;
    using System.Xml;
    using System.Reflection;
    using System.ComponentModel;

    //*****************************************************************************
    // class: PdmObject
    // description: class representing any persistent PDM Object
    //*****************************************************************************
    internal class PdmObject : PdmNode
    {

        /// <summary>
        /// Request to create a new version; it can only hold true while IsVersioningEnabled() is
        /// true, because the setter forces false otherwise.
        /// </summary>
        private bool _CreateNewVersion;
        /// <summary>
        /// Aras id of a revision created by CreateNewGeneration; null or empty means no new
        /// revision, which is what IsNewRevisionCreated tests.
        /// </summary>
        private string _CreatedNewRevision;
        /// <summary>
        /// Info text handed back by the pre-delete custom method in PerformAction; stays null
        /// unless that method returns an InfoString property.
        /// </summary>
        private string _CustomMethodInfo;

        #region constructor/init

        //-------------------------------------------------------------------------
        // constructor & nitialization
        //-------------------------------------------------------------------------
        public PdmObject(ref XmlDocument ResponseXmlDoc)
            : base(ref ResponseXmlDoc)
        {
        }

        /// <summary>
        /// Both flags start cleared, so a freshly wrapped item reports neither a new version nor a
        /// new revision until a setter or CreateNewGeneration sets one.
        /// </summary>
        public PdmObject(Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, ref Item ObjectItem, ref XmlDocument ResponseXmlDoc, ref TempFileWriter Log)
            : base(InnovatorObj, PdmSessionInfoObj, ref ObjectItem, ref ResponseXmlDoc, ref Log)
        {
            _CreateNewVersion = false;
            _CreatedNewRevision = null;
        }

        /// <summary>
        /// For the configured BOM part ItemType the session-wide flag is ignored and only the
        /// BOM-specific switch counts. With global versioning off and BOM versioning not disabled,
        /// a BOM part returns true while any other type returns false.
        /// </summary>
        public bool IsVersioningEnabled()
        {
            bool isVersioningEnabled = _PdmSessionInfo.IsVersioningEnabled();
            bool isBomPart = InternalItem.getType() == _PdmSessionInfo.GetArasBomObjectType();
            if (isBomPart)
            {
                isVersioningEnabled = !_PdmSessionInfo.IsBomVersioningDisabled();
            }
            return isVersioningEnabled;
        }

        #endregion constructor/init

        #region properties

        /// <summary>
        /// Setting true is turned into false when versioning is disabled for this object, and the
        /// stored value, not the requested one, is written to the PwbInfo attribute named by the
        /// session key CreateNewVersionPwbInfoAttribute.
        /// </summary>
        public bool CreateNewVersion
        {
            get
            {
                return _CreateNewVersion;
            }

            set
            {
                _CreateNewVersion = IsVersioningEnabled() ? value : false;
                string attrName = _PdmSessionInfo.GetSessionInfoDictionary()["CreateNewVersionPwbInfoAttribute"];
                // Reads back through the getter so the attribute always matches the stored field,
                // written as True or False by bool.ToString().
                UpdatePwbInfoAttribute(attrName, CreateNewVersion.ToString());
            }
        }

        public string CreatedNewRevision
        {
            get
            {
                return _CreatedNewRevision;
            }

            set
            {
                // Unlike CreateNewVersion, this checks only the session-wide versioning flag and
                // not the BOM-part override in IsVersioningEnabled. A BOM part with global
                // versioning off therefore always stores null here.
                _CreatedNewRevision = _PdmSessionInfo.IsVersioningEnabled() ? value : null;
                string attrName = _PdmSessionInfo.GetSessionInfoDictionary()["CreatedNewRevisionPwbInfoAttribute"];
                // A null or empty value removes the PwbInfo attribute instead of writing an empty
                // one, so the response carries it only while a revision id is held.
                if (string.IsNullOrEmpty(CreatedNewRevision))
                {
                    RemovePwbInfoAttribute(attrName);
                }
                else
                {
                    UpdatePwbInfoAttribute(attrName, CreatedNewRevision);
                }
            }
        }

        /// <summary>
        /// Read-only; filled only by PerformAction for Delete or Purge when the configured
        /// pre-delete method returns an InfoString.
        /// </summary>
        public string CustomMethodInfo
        {
            get
            {
                return _CustomMethodInfo;
            }
        }

        #endregion properties

        #region methods

        //-------------------------------------------------------------------------
        // UpdateAttributes(ArasAttributes)
        //-------------------------------------------------------------------------
        public PdmObject UpdateAttributes(IDictionary<string, string> Attributes, out Item Result)
        {
            // The changed-key list is discarded. The cast holds because the overridden
            // three-argument overload returns the PdmObject built by the four-argument one.
            List<string> attrsChanged;
            return (PdmObject)UpdateAttributes(Attributes, out Result, out attrsChanged);
        }

        //-------------------------------------------------------------------------
        // UpdateAttributes(ArasAttributes)
        //-------------------------------------------------------------------------
        public PdmObject UpdateAttributes(IDictionary<string, string> Attributes, out Item Result, Versioning NewVersion)
        {
            // Same path as the session-default overload, but the caller chooses the versioning
            // mode.
            List<string> attrsChanged;
             return UpdateAttributes(Attributes, out Result, out attrsChanged, NewVersion);
        }

        //-------------------------------------------------------------------------
        // UpdateAttributes(ArasAttributes, Force New Version)
        //-------------------------------------------------------------------------
        public override PdmNode UpdateAttributes(IDictionary<string, string> Attributes, out Item Result, out List<string> AttrsChanged)
        {
            // The session decides the mode. Forced new versions mean the item is unlocked and
            // relocked before the update; otherwise the update item is sent with version attribute
            // 0.
            Versioning NewVersion = GetSessionInfoObj().IsCreateNewVersionForced() ? Versioning.True : Versioning.False;
            return UpdateAttributes(Attributes, out Result, out AttrsChanged, NewVersion);
        }

        //-------------------------------------------------------------------------
        // IsRelation()
        //-------------------------------------------------------------------------
        public override bool IsRelation()
        {
            return false;
        }

        //-------------------------------------------------------------------------
        // UpdateAttributes(ArasAttributes, Force New Version)
        //-------------------------------------------------------------------------
        public PdmObject UpdateAttributes(IDictionary<string, string> Attributes, out Item Result, out List<string> AttrsChanged, Versioning NewVersion)
        {
            // ----- init -----
            _Log.WriteLine("PdmObject.UpdateAttributes -> " + GetPdmMainClass());
            // AttrsChanged is filled as each key passes its type check. On a failed check it
            // already lists the earlier keys, even though no update was applied.
            AttrsChanged = new List<string>();

            // ----- get changed attributes -----
            IDictionary<string, string> attributesChanged = GetChangedAttributes(Attributes);

            // ----- force versioning if necessary -----
            if (NewVersion == Versioning.True)
            {
                // With forced versioning the item is checked, then unlocked and locked again by
                // this session before the update item is built.
                _ArasUtilObj.CheckItem(InternalItem, "PdmObject.UpdateAttributes -> _Item");
                _ArasUtilObj.UnlockItem(_Innovator, InternalItem.getType(), InternalItem.getID());
                _ArasUtilObj.LockItem(_Innovator, InternalItem.getType(), InternalItem.getID());
            }

            // ----- apply changes -----
            Item item = _Innovator.newItem(GetPdmMainClass(), "update");

            // check if properties which can not be set because versioning:true was not set, 
            // e.g. generation, and set versioning exceptionally to 0, so that the check out is not changed
            if (NewVersion == Versioning.False)
            {
                item.setAttribute("version", "0");
            }

            // The update targets this object's current id; the server may answer with a different
            // id, which is handled after apply.
            item.setID(InternalItem.getID());

            // adding properties to update item
            foreach (KeyValuePair<string, string> attrValuePair in attributesChanged)
            {
                Item typeCheckingReport = null;
                // Each changed property is type-checked against the session type info before it is
                // added to the update item; the full changed dictionary is passed along with the
                // single pair.
                bool checkTypeOk = _PdmSessionInfo.GetTypeInfo().CheckProperty(
                    item,
                    attrValuePair.Key,
                    attrValuePair.Value,
                    attributesChanged,
                    out typeCheckingReport);
                if (!checkTypeOk)
                {
                    // The first failed check ends the update without calling apply. Result becomes
                    // the check report and this unchanged object is returned, so callers must
                    // inspect Result to tell failure from success.
                    Result = typeCheckingReport;
                    return this;
                }
                item.setProperty(attrValuePair.Key, attrValuePair.Value);
                AttrsChanged.Add(attrValuePair.Key);
            }
            // Only the entries returned by GetChangedAttributes are sent. If it returns none, the
            // update still goes out carrying just the id, plus version 0 when not versioning.
            Result = item.apply();
            _ArasUtilObj.CheckItem(Result);    // exception is thrown here if something went wrong

            // The returned object wraps the server's answer rather than this item and shares the
            // same response document and log.
            PdmObject updatedObject = new PdmObject(_Innovator, GetSessionInfoObj(), ref Result, ref _ResponseXmlDoc, ref _Log);
            // A differing id means the server produced a new item, for example a new generation.
            // The new object then records the old id as its PwbSupersedes so the link between the
            // two is reported.
            if (InternalItem.getID() != Result.getID())
            {
                updatedObject.PwbSupersedes = InternalItem.getID();
            }
            // This object is marked as not loaded, since its cached data no longer matches the
            // server after the update.
            _IsDataLoaded = false;
            return updatedObject;
        } // UpdateAttributes


        //-------------------------------------------------------------------------
        // GetIdentifyingName()
        //-------------------------------------------------------------------------
        public string GetIdentifyingName()
        {
            return GetIdentifyingName(false);
        }

        //-------------------------------------------------------------------------
        // GetIdentifyingName(Boolean AddPdmClass)
        //-------------------------------------------------------------------------
        public string GetIdentifyingName(bool AddPdmClass)
        {
            string mainClass = GetPdmMainClass();
            // The name attribute follows this object's own main class unless a different class is
            // passed to the two-argument overload.
            return GetIdentifyingName(mainClass, AddPdmClass);
        }

        //-------------------------------------------------------------------------
        // GetIdentifyingName(String MainClass)
        //-------------------------------------------------------------------------
        public string GetIdentifyingName(string MainClass)
        {
            return GetIdentifyingName(MainClass, false);
        }

        //-------------------------------------------------------------------------
        // GetIdentifyingName(String MainClass, Boolean AddPdmClass)
        //-------------------------------------------------------------------------
        public string GetIdentifyingName(string MainClass, bool AddPdmClass)
        {
            // MainClass only selects which attribute holds the name: the BOM part number attribute
            // for the BOM ItemType, the CAD file part number attribute for CATIA file types,
            // otherwise name. The class suffix always comes from this object's own class
            // information, whatever MainClass was passed.
            string name = "";
            if (MainClass == GetSessionInfoObj().GetArasBomObjectType())
            {
                name = GetPdmAttrVal(GetSessionInfoObj().GetBomPartNumberAttr());
            }
            else if (GetSessionInfoObj().IsCatiaFileType(MainClass))
            {
                name = GetPdmAttrVal(GetSessionInfoObj().GetCadFilePartNumberAttr());
            }
            else
            {
                name = GetPdmAttrVal("name");
            }
            if (AddPdmClass)
            {
                string pdmMainClass = "";
                string subClass = "";
                GetPdmClassInformation(ref pdmMainClass, ref subClass);
                // A non-empty subclass takes precedence in the name suffix; otherwise the main
                // class is appended. For example, name N with subclass S gives "N (S)".
                if (subClass != string.Empty)
                {
                    name = name + " (" + subClass + ")";
                }
                else
                {
                    name = name + " (" + pdmMainClass + ")";
                }
            }
            return name;
        } // GetIdentifyingName

        //-------------------------------------------------------------------------
        // IsStandardPart()
        //-------------------------------------------------------------------------
        public override bool IsStandardPart()
        {
            // The attribute that marks a standard part, and the value it must have, are configured
            // per main class. With no attribute configured for the class the object is never a
            // standard part; otherwise the comparison is exact string equality, so a value
            // differing only in case does not match.
            string mainClass = "";
            string subClass = "";
            string classInfo = "";
            GetPdmClassInformation(ref  mainClass, ref  subClass, ref  classInfo);
            String attributeName = GetSessionInfoObj().GetStdPartAttr(mainClass);
            String stdPartValue = GetSessionInfoObj().GetStdPartAttrValue(mainClass);
            if (attributeName != null)
            {
                string value = GetPdmAttrVal(attributeName);
                bool isStdPart = value == stdPartValue;
                return isStdPart;
            }
            return false;
        } // IsStandardPart

        //-------------------------------------------------------------------------
        // GetVersion()
        //-------------------------------------------------------------------------
        public string GetVersion()
        {
            // Major revision and generation are joined by a dot, for example major_rev A and
            // generation 3 give A.3.
            string version = GetPdmAttrVal("major_rev") + "." + GetPdmAttrVal("generation");
            return version;
        }

        //-------------------------------------------------------------------------
        // InitXml()
        //-------------------------------------------------------------------------
        protected override void InitXml()
        {
            // Object nodes use the element tag o in the response document; the element is created
            // here but this method does not attach it anywhere.
            _MainXmlTag = "o";
            _ResponseDocRootXmlElementOfNode = _ResponseXmlDoc.CreateElement(_MainXmlTag);
        }

        //-------------------------------------------------------------------------
        // AddSpecificAttributes()
        //-------------------------------------------------------------------------
        protected override void AddSpecificAttributes()
        {
        }

        //-------------------------------------------------------------------------
        // AddSpecificPwbInfoAttributes()
        //-------------------------------------------------------------------------
        protected override void AddSpecificPwbInfoAttributes()
        {
            // nodeUtil is used only to derive the main class from the full PDM class string when
            // deciding whether CAD attribute values are reported.
            PdmNodeUtil nodeUtil = new PdmNodeUtil();

            // ----- check of internal state -----
            _ArasUtilObj.CheckItem(InternalItem, "PdmObject.AddSpecificPwbInfoAttributes -> _Item");

            // ----- version -----
            AddPwbInfoAttribute("PwbVersion", GetVersion());

            // ----- lifecycleState -----
            string lifecycleState = GetPdmAttrVal("state");
            // The state is reported as is, and the same value decides PwbIsPromoteAllowed below.
            AddPwbInfoAttribute("PwbLifecycleState", lifecycleState);

            // ----- isPromoteAllowed -----
            bool isPromoteAllowed = false;
            // Promotion is offered only for an item with lock status 0 (not locked) and a
            // non-empty state that is a key of the configured promote map. PromoteItemInternal
            // uses that same map to pick the target state.
            if (InternalItem.getLockStatus() == 0)
            {
                if (!String.IsNullOrEmpty(lifecycleState))
                {
                    Dictionary<string, string> lifecycleStatesForPromote;
                    _PdmSessionInfo.GetLifecycleStatesForPromote(out lifecycleStatesForPromote);
                    // Is the PDM object promotable ?
                    isPromoteAllowed = lifecycleStatesForPromote.ContainsKey(lifecycleState);
                }
            }
            // Written in both cases, so the client always receives an explicit true or false.
            if (isPromoteAllowed)
            {
                AddPwbInfoAttribute("PwbIsPromoteAllowed", "true");
            }
            else
            {
                AddPwbInfoAttribute("PwbIsPromoteAllowed", "false");
            }


            // ----- identifying name -----
            string mainClass = "";
            string subClass = "";
            string classInfo = "";
            // Main class and subclass decide which of the identification blocks below apply and
            // which extension a missing native file gets.
            GetPdmClassInformation(ref mainClass, ref subClass, ref classInfo);

            // Bom Part
            if (mainClass == GetSessionInfoObj().GetArasBomObjectType())
            {
                // For the BOM part type the part number is reported as CatiaPartNumber and, in
                // PwbPdmFileObjInfo, combined with the full PDM class as number slash class.
                string bomPartName = GetIdentifyingName(mainClass);
                AddPwbInfoAttribute("CatiaPartNumber", bomPartName);
                AddPwbInfoAttribute("PwbPdmFileObjInfo", bomPartName + "/" + GetPdmClass());
            }

            // ----- 3D related information -----
            bool isFileType = GetSessionInfoObj().IsCatiaFileType(mainClass);

            // CATIA file types report the same two name attributes, followed by details of the
            // attached native file.
            if (isFileType)
            {
                string cadName = GetIdentifyingName(mainClass);
                AddPwbInfoAttribute("CatiaPartNumber", cadName);
                AddPwbInfoAttribute("PwbPdmFileObjInfo", cadName + "/" + GetPdmClass());

                // ----- native_file information (filename, id, timestamp) -----
                Item nativeFile = _ArasUtilObj.GetFileOfCadDoc(InternalItem);
                // When a native file is found, its file name, modification time, id and checksum
                // are reported. PwbHasFile is written only when the file is missing.
                if (nativeFile != null)
                {
                    AddPwbInfoAttribute("CatiaFileName", nativeFile.getProperty("filename"));
                    AddPwbInfoAttribute("PwbLastUpdate", nativeFile.getProperty("modified_on"));
                    AddPwbInfoAttribute("PwbFileObjectId", nativeFile.getID());
                    AddPwbInfoAttribute("PwbFileChecksum", nativeFile.getProperty("checksum"));
                }
                else
                {
                    // Without a native file the client is told there is none, and a file name is
                    // built from the part number and the extension of the subclass.
                    AddPwbInfoAttribute("PwbHasFile", "false");

                    XmlElement itemXmlElement = InternalItem.node;
                    // A missing XML node ends the whole method here, so the archive, standard
                    // part, CAD attribute and version attributes below are not added for this
                    // object.
                    if( itemXmlElement == null )
                    {
                        _Log.WriteLine("PdmObject.AddSpecificPwbInfoAttributes -> Item is not a valid XmlElement !");
                        return ;
                    }

                    // try to get value from part if there is no native_file (WTPart) e.g. in absence of mapping to native_file 
                    string partNumAttr = _PdmSessionInfo.GetCadFilePartNumberAttr();
                    // Reads the first XML node named by the configured CAD file part number
                    // attribute directly from the item's XML.
                    string partNum = _XmlUtilObj.GetFirstXmlNodeValue(itemXmlElement, partNumAttr);

                    // An empty subclass only logs. Any other subclass outside the four cases of
                    // GetExtensionByClass throws ArgumentException and ends this method; for
                    // example, part number P with subclass Mechanical/Part gives P.CATPart.
                    if (subClass != "")
                    {
                        string extension = GetExtensionByClass(subClass);
                        AddPwbInfoAttribute("CatiaFileName", partNum + "." + extension);
                    }
                    else
                    {
                        _Log.WriteLine("PdmObject.AddSpecificPwbInfoAttributes -> PdmSubClass of '" + GetPdmClass() + "' is \"\" !");
                    }
                    
                }

                #region check Catia Archive
                // Archive types also report two archive properties read straight from the item;
                // this test is made only for CATIA file types.
                bool isCMIArchive = GetSessionInfoObj().IsCMIArchiveType(mainClass, subClass);
                if (isCMIArchive)
                {
                    AddPwbInfoAttribute("CatiaArchiveContentFileName", InternalItem.getProperty("pwb_catia_arc_content_file_name"));
                    AddPwbInfoAttribute("CatiaArchiveRootPartNumber", InternalItem.getProperty("pwb_catia_arc_root_part_number"));

                }
                #endregion check Catia Archive
            }

            // ----- standard part escape -----
            bool isStdPart = IsStandardPart();
            // Standard-part status is always written as an explicit true or false.
            if (isStdPart)
            {
                AddPwbInfoAttribute("PwbIsStandardPart", "true");
            }
            else
            {
                AddPwbInfoAttribute("PwbIsStandardPart", "false");
            }

            // check if standard part values are editable by current user
            bool isStdAndEditable = true;
            // isStdAndEditable is true for every non-standard object, and for standard parts when
            // the user is a standard-part admin. Only a standard part seen by a non-admin
            // suppresses the CAD attribute values below.
            if (isStdPart && !GetSessionInfoObj().IsUserStandardPartAdmin())
            {
                isStdAndEditable = false;
            }

            // ----- Cad attribute update direcrtion -----
            // get true value of variable
            bool usingBomPartStructure = GetSessionInfoObj().UseBomPartStructure(); 
            // get config setting: current PDM class of part or cad type
            string arasBomObject = GetSessionInfoObj().GetArasBomObjectType();
            string fileType = GetSessionInfoObj().GetCatiaFileType();
            // Which class qualifies depends on the structure mode: with BOM part structure the BOM
            // part type, without it the CATIA file type. Any other object reports no standard or
            // UDP attributes.
            bool currentObjIsCADFile = ((usingBomPartStructure && nodeUtil.GetPdmMainClass(GetPdmClass()) == arasBomObject)
                                            || (!usingBomPartStructure && nodeUtil.GetPdmMainClass(GetPdmClass()) == fileType));
            // if necessary add attributes...
            if (isStdAndEditable)
            {
                if (currentObjIsCADFile)
                {
                    string catiaStandardAttributesInfo = "CatiaStandardAttributes";
                    // CatiaStandardAttributes is a comma-separated list of session attribute
                    // names. Split(',') does not trim, so names are taken exactly as written
                    // between commas, and each is reported only when the session also has an entry
                    // for it.
                    if (GetSessionInfoObj().SessionInfoContainsAttr(catiaStandardAttributesInfo))
                    {
                        string[] standardAttributes = GetSessionInfoObj().GetSessionInfoAttribute(catiaStandardAttributesInfo).Split(',');
                        foreach (string standardAttribute in standardAttributes)
                        {
                            if (GetSessionInfoObj().SessionInfoContainsAttr(standardAttribute))
                            {
                                // GetMappedAttrVal throws PwbException for a name mapped to an
                                // unknown type, or to Part without BOM structure, which ends this
                                // method.
                                AddPwbInfoAttribute(standardAttribute, GetMappedAttrVal(standardAttribute), GetSessionInfoObj().GetAttrUpdateDirection(standardAttribute));
                            }
                        }
                    }
                    string udpNamesInfo = "CatiaUDPNames";
                    string udpDisplayNamesInfo = "CatiaUDPDisplayNames";
                    // UDP names come from the comma-separated CatiaUDPNames entry. Display names
                    // come from CatiaUDPDisplayNames when present, otherwise from each property's
                    // label through GetAttrDisplayName.
                    if (GetSessionInfoObj().SessionInfoContainsAttr(udpNamesInfo))
                    {
                        string[] udpNames = GetSessionInfoObj().GetSessionInfoAttribute(udpNamesInfo).Split(',');
                        // Pre-sized so the label lookup below can fill it by index. A configured
                        // display-name list replaces this array as given and is matched to the
                        // names only by position.
                        string[] udpDisplayNames = new string[udpNames.Length];             //same length as UDPNames
                        if (GetSessionInfoObj().SessionInfoContainsAttr(udpDisplayNamesInfo))
                        {
                            udpDisplayNames = GetSessionInfoObj().GetSessionInfoAttribute(udpDisplayNamesInfo).Split(','); ;
                        }
                         
                        string[] udpValues = new string[udpNames.Length];
                        string[] udpUpdateDirection = new string[udpNames.Length];
                        // Values and update directions are filled per name in the same order, so
                        // the value and direction lists line up with the names by index.
                        for (int j = 0; j < udpNames.Length; j++)
                        {
                            if (!GetSessionInfoObj().SessionInfoContainsAttr (udpDisplayNamesInfo))
                            {
                                udpDisplayNames[j] = GetAttrDisplayName (udpNames[j]);
                            }
                            udpValues[j] = GetMappedAttrVal(udpNames[j]);
                            udpUpdateDirection[j] = GetSessionInfoObj().GetAttrUpdateDirection(udpNames[j]);
                        }
                        // Each list is sent as braces around every entry, for example names a and
                        // b give {a}{b}. A null or empty entry gives {}, since String.Join treats
                        // null as empty.
                        AddPwbInfoAttribute("CatiaUDPNames", "{" + String.Join("}{", udpNames) + "}");
                        AddPwbInfoAttribute("CatiaUDPDisplayNames", "{" + String.Join("}{", udpDisplayNames) + "}");
                        AddPwbInfoAttribute("CatiaUDPValues", "{" + String.Join("}{", udpValues) + "}");
                        AddPwbInfoAttribute("CatiaUDPUpdateDirection", "{" + String.Join("}{", udpUpdateDirection) + "}");
                    }
                }// if (currentObjIsCADFile)

            } // if (isStdAndEditable)

            // ----- version handling -----
            string catiaVersionInfo = _PdmSessionInfo.GetSessionInfoDictionary()["CreateNewVersionPwbInfoAttribute"];
            // The CreateNewVersion flag is always reported, under the attribute name taken from
            // the session dictionary; the revision id is reported only when one is held.
            AddPwbInfoAttribute(catiaVersionInfo, CreateNewVersion.ToString());
            if (!String.IsNullOrEmpty(CreatedNewRevision))
            {
                string catiaRevisionInfo = _PdmSessionInfo.GetSessionInfoDictionary()["CreatedNewRevisionPwbInfoAttribute"];
                AddPwbInfoAttribute(catiaRevisionInfo, CreatedNewRevision);
            }
        } // AddSpecificPwbInfoAttributes

        //-------------------------------------------------------------------------
        // GetExtensionByClass
        //-------------------------------------------------------------------------
        private string GetExtensionByClass(string PdmClass)
        {
            // Maps a PDM subclass to the CATIA file extension used for a built file name. Only
            // these four exact strings are accepted; everything else throws ArgumentException.
            switch (PdmClass)
            {
                case "Mechanical/Part":
                    return "CATPart";
                case "Mechanical/Assembly":
                    return "CATProduct";
                case "Mechanical/Drawing":
                    return "CATDrawing";
                case "CMIArchive":
                    return "CMIArchive";
                default:
                    throw new ArgumentException("Wrong Pdm class type: " + PdmClass);
            }

        }

        //-------------------------------------------------------------------------
        // CreateNewGeneration
        //-------------------------------------------------------------------------
        public PdmObject CreateNewGeneration(bool SetFlags)
        {
            // With versioning disabled for this object, nothing is sent to the server and the same
            // object comes back with its flags unchanged.
            if (!IsVersioningEnabled())
            {
                return this;
            }
            // Creating new generation of a WTPart:
            // If new major revision was created: CreateNewVersion will be set to false, CreatedNewRevision will be set to the Aras Object Id of the created revision.
            string oldMajorRev = InternalItem.getProperty("major_rev");

            // Get the Item to version
            Item itemToVersion = _Innovator.getItemById(InternalItem.getType(), InternalItem.getID());
            // The item is re-read by id before versioning, while the old major revision was taken
            // from the in-memory item.
            _ArasUtilObj.CheckItem(itemToVersion, "Object of type " + InternalItem.getType() + " does not exist.");

            // New Version
            Item item = itemToVersion.apply("version");
            // apply("version") asks the server for a new generation. Comparing major_rev
            // afterwards shows whether a new revision came out instead, for example A before and B
            // after.
            _ArasUtilObj.CheckItem(item);
            // When major_rev is unchanged only the generation advanced, and the new object records
            // this item's id as PwbSupersedes. On a new revision, this object's CreatedNewRevision
            // receives the new id when SetFlags is set and is cleared otherwise.
            string newMajorRev = item.getProperty("major_rev");
            PdmObject newObj = new PdmObject(_Innovator, _PdmSessionInfo, ref item, ref _ResponseXmlDoc, ref _Log);
            // Supersedes ?
            if (newMajorRev != oldMajorRev)
            {
                // Need to set back only the local "CreateNewVersion" flag
                CreatedNewRevision = SetFlags ? item.getID() : null;
                // Aras defines the supersedes relation automatically for a new revision.
            }
            else
            {
                // We need to enforce SUPERSEDE...
                newObj.PwbSupersedes = InternalItem.getID();
            }

            // At the end, set flags
            if (SetFlags)
            {
                // With SetFlags, both the new object and this one get CreateNewVersion false,
                // which also rewrites their PwbInfo attributes. Without SetFlags that flag stays
                // as it was on both.
                newObj.CreateNewVersion = false;
                CreateNewVersion = false;
            }
            // Callers continue with the returned new generation; this object still wraps the old
            // one.
            return newObj;
        }

        //-------------------------------------------------------------------------
        // GetLatest
        //-------------------------------------------------------------------------
        public PdmObject GetLatest()
        {
            // Looks up the newest generation of this item and wraps it in a new object that shares
            // the response document and log.
            Item newestItem = _ArasUtilObj.GetNewestGenerationOfItem(_Innovator, InternalItem);
            return new PdmObject(_Innovator, _PdmSessionInfo, ref newestItem, ref _ResponseXmlDoc, ref _Log);
        }

        //-------------------------------------------------------------------------
        // IsNewRevisionCreated
        //-------------------------------------------------------------------------
        public bool IsNewRevisionCreated()
        {
            // True as soon as CreatedNewRevision holds any non-empty id, which CreateNewGeneration
            // sets when SetFlags is given.
            return !String.IsNullOrEmpty(CreatedNewRevision);
        }

        /// <summary>
        /// Cached file-side item of a part. Null means either not looked up yet or nothing found,
        /// so a part without a non-drawing CAD document is searched again on every call;
        /// SetLoadData can fill it in advance.
        /// </summary>
        protected Item InternalFileItemOfPart { get; set; }

        public Item GetFileItemOfPart()
        {
            // The search expands this part's part-to-CAD relations and takes the first related
            // document, in the order the server returns them, whose classification path is not the
            // configured drawing type.
            if (InternalFileItemOfPart == null) // means not initialized!
            {
                List<string> parentIdsList = new List<string>();
                parentIdsList.Add(InternalItem.getID());
                Item relatedCads = _ArasUtilObj.GetExpandPartCadRelations(_Innovator, parentIdsList);
                _ArasUtilObj.CheckItem(relatedCads);

                string drawingType = GetSessionInfoObj().GetSessionInfoDictionary()["CATDrawingType"];

                // loop through all Cad documents of part up to the first that is not a drawing
                for (int j = 0; j < relatedCads.getItemCount(); j++)
                {
                    Item cadRelationship = relatedCads.getItemByIndex(j);
                    // Each related item is fetched by expanded_id as the configured CATIA file
                    // type and checked with CheckItem.
                    string filetype = GetSessionInfoObj().GetSessionInfoDictionary()["CatiaFileType"];
                    string relatedID = cadRelationship.getProperty("expanded_id");

                    Item fileitem = _Innovator.getItemById(filetype, relatedID);
                    _ArasUtilObj.CheckItem(fileitem, "Object of type " + filetype + " does not exist.");

                    // Builds the classification path compared against CATDrawingType. For example,
                    // file type T with classification C gives /T/C, and only an exact match counts
                    // as a drawing.
                    string subClassValue = "/" + filetype + "/" + fileitem.getProperty("classification");

                    if (subClassValue != drawingType)
                    {
                        _Log.WriteLine("PdmObject.GetFileItemOfPart -> getting file item with classification '" 
                            + subClassValue + "'.");
                        InternalFileItemOfPart = fileitem;
                        // The first non-drawing document wins; later documents are not examined.
                        break; // if found end loop
                    }
                }
            }

            if (InternalFileItemOfPart == null)
            {
                return null;
            }

            // A cached error item is logged and reported as null but stays cached.
            // GetMappedAttrVal then overwrites the cache with that null, so the next call searches
            // again.
            if (InternalFileItemOfPart.isError())
            {
                _Log.WriteLine(_ArasUtilObj.GetErrorMessage(InternalFileItemOfPart));
                return null;
            }
            return InternalFileItemOfPart;
        }



        //-------------------------------------------------------------------------
        // GetMappedAttrVal
        //-------------------------------------------------------------------------
        public string GetMappedAttrVal(string Name)
        {
            // The value source depends on the structure mode and the referenced type configured
            // for the name. With BOM part structure, File values come from the part's non-drawing
            // CAD item and Part values from this item; without it, File values come from this item
            // and Part is rejected.
            if (GetSessionInfoObj().UseBomPartStructure())
            {
                if (GetSessionInfoObj().GetReferencedType(Name) == "File")
                {
                    InternalFileItemOfPart = GetFileItemOfPart();
                    if (InternalFileItemOfPart == null)
                    {
                        _Log.WriteLine("PdmObject GetMappedAttrValue -> no related FileItem. Value for '" + Name + "' is set to ''");
                        // A part with no usable file item yields an empty string instead of an
                        // error, so CAD attribute lists still get an entry for the name.
                        return "";
                    }
                    // The property read is the mapped Aras name from GetMappedAttrName, not the
                    // configured attribute name itself.
                    return InternalFileItemOfPart.getProperty(GetSessionInfoObj().GetMappedAttrName(Name));
                }
                else if (GetSessionInfoObj().GetReferencedType(Name) == "Part")
                {
                    _ArasUtilObj.CheckItem(InternalItem, "PdmObject.GetMappedAttrVal -> _Item");
                    return InternalItem.getProperty(GetSessionInfoObj().GetMappedAttrName(Name));
                }
                else
                {
                    _Log.WriteLine("PdmObject GetMappedPdmAttrVal -> Source ItemType ('"
                        + GetSessionInfoObj().GetReferencedType(Name) + "') not clearly identified");
                    // Any referenced type other than File or Part is treated as a configuration
                    // error and throws PwbException after logging.
                    throw new PwbException("Getting Attribute Value of '" + Name + "' failed.");
                }
            }
            else
            {
                if (GetSessionInfoObj().GetReferencedType(Name) == "Part")
                {
                    _Log.WriteLine("PdmObject.GetMappedAttrVal -> attribute \"" + Name + "\" is mapped to \"Part\", this is not supported");
                    // Without BOM part structure there is no part to read from, so a Part mapping
                    // throws instead of returning a value.
                    throw new PwbException("The attribute  \"" + Name + "\" is mapped to \"Part\", this is not supported");
                }
                else if (GetSessionInfoObj().GetReferencedType(Name) == "File")
                {
                    _ArasUtilObj.CheckItem(InternalItem, "PdmObject.GetMappedAttrVal -> _Item");
                    return InternalItem.getProperty(GetSessionInfoObj().GetMappedAttrName(Name));
                }
                else
                {
                    _Log.WriteLine("PdmObject GetMappedPdmAttrVal -> Source ItemType ('"
                        + GetSessionInfoObj().GetReferencedType(Name) + "') not clearly identified");
                    throw new PwbException("Getting Attribute Value of '" + Name + "' failed.");
                }
            }
        }

        //-------------------------------------------------------------------------
        // GetAttrDisplayName
        //-------------------------------------------------------------------------
        public string GetAttrDisplayName(string Name)
        {
            // A null name is rejected before any lookup.
            _ArasUtilObj.CheckForNull(Name, "Parameter Name is null");

            string itemType = GetSessionInfoObj().GetReferencedType(Name);

            // File-mapped names are looked up on the configured CATIA file ItemType and
            // Part-mapped names on Part. Any other name is returned unchanged, as is any name
            // whose label cannot be found.
            if (itemType == "File")
            {
                return GetPropertyDisplayName(_Innovator, GetSessionInfoObj().GetCatiaFileType(), Name);
            }
            else if (itemType == "Part")
            {
                return GetPropertyDisplayName(_Innovator, "Part", Name);
            }
            return Name;
        }

        //-------------------------------------------------------------------------
        // Lock
        //-------------------------------------------------------------------------
        public Item Lock()
        {
            // Lock, Unlock, Delete, Purge and Promote all go through PerformAction, which also
            // handles related CAD documents and fills the change lists.
            return PerformAction(Action.Lock);
        }

        //-------------------------------------------------------------------------
        // Unlock
        //-------------------------------------------------------------------------
        public Item Unlock()
        {
            return PerformAction(Action.Unlock);
        }

        //-------------------------------------------------------------------------
        // Delete
        //-------------------------------------------------------------------------
        public override Item Delete()
        {
            // Overriding the base delete routes it through the pre-delete method and the CAD
            // cascade in PerformAction.
            return PerformAction(Action.Delete);
        }

        //-------------------------------------------------------------------------
        // Purge
        //-------------------------------------------------------------------------
        public Item Purge()
        {
            return PerformAction(Action.Purge);
        }

        //-------------------------------------------------------------------------
        // Promote
        //-------------------------------------------------------------------------
        public Item Promote()
        {
            return PerformAction(Action.Promote);
        }

        //-------------------------------------------------------------------------
        // Revise
        //-------------------------------------------------------------------------
        public Item Revise()
        {
            // Revise is only attempted from a released state. Otherwise an error item naming the
            // current state is returned and no revise call is made.
            if( IsReleased() )
            {
                return PerformAction( Action.Revise );
            }
            return _Innovator.newError( "The application must be in a released state for this action. Current state: " + InternalItem.getProperty( "state" ) );
        }

        /// <summary>
        /// Illegal, value 0, marks an unusable action; the string overload of PerformAction maps
        /// undefined values to it and refuses to run it. The Description texts repeat the member
        /// names.
        /// </summary>
        public enum Action
        {
            [Description("Illegal Action - Do not use")]
            Illegal = 0,

            [Description("Lock")]
            Lock,

            [Description("Unlock")]
            Unlock,

            [Description("Purge")]
            Purge,

            [Description("Delete")]
            Delete,

            [Description("Revise")]
            Revise,

            [Description("Promote")]
            Promote
        };

        //-------------------------------------------------------------------------
        // PerformAction
        //-------------------------------------------------------------------------
        [Obsolete]
        private Item PerformAction(string ActionName)
        {
            // Parses the name case-sensitively, as Enum.Parse without ignoreCase does. A name that
            // is not a member, or null (ArgumentNullException derives from ArgumentException),
            // comes back as an error item from the first catch.
            _Log.WriteLine("PdmObject.PerformAction ({0})", ActionName);

            // save for pre-delete call
            Action performActionEnum;
            try
            {
                performActionEnum = (Action)Enum.Parse(typeof(Action), ActionName);
                // A numeric string such as 42 parses to a value outside the enum; IsDefined
                // rejects it and it becomes Illegal.
                if (Enum.IsDefined(typeof(Action), performActionEnum))
                {
                    _Log.WriteLine("PdmObject.PerformAction -> Action Converted '{0}' to {1}.", ActionName, performActionEnum.ToString());
                }
                else
                {
                    //Default will be called if target action does not exist
                    performActionEnum = Action.Illegal;
                }
            }
            catch (ArgumentException)
            {
                return _Innovator.newError(string.Format("PdmObject.PerformAction -> '{0}' is not a member of the Action enumeration.", ActionName));
            }
            catch
            {
                //Default will be called if target action does not exist
                performActionEnum = Action.Illegal;
            }

            // Illegal, whether given by name or reached above, is never executed; the caller gets
            // an error item instead of an exception.
            if (performActionEnum != Action.Illegal)
            {
                return PerformAction(performActionEnum);
            }
            return _Innovator.newError(string.Format("PdmObject.PerformAction -> Could not perform Action '{0}'", ActionName));
        }

        //-------------------------------------------------------------------------
        // PerformAction
        //-------------------------------------------------------------------------
        private Item PerformAction(Action Action)
        {
            // Order matters. The pre-delete method runs first, then related CAD documents are
            // collected and, for Delete, checked for foreign locks. Delete and Purge act on this
            // item before its CAD documents, while the other actions handle the CAD documents
            // first.
            _Log.WriteLine("PdmObject.PerformAction ({0})", Action);

            // If Delete, check if delete is forbidden for user in config.xml via CustomMethod_PreDelete
            if (Action == Action.Delete || Action == Action.Purge)
            {
                // Delete and Purge consult the active CustomMethod_PreDelete setting. When it is
                // set, that server Method is applied with the action, type and id of this item,
                // and its result goes through CheckItem before anything is removed.
                string customMethodName = GetSessionInfoObj().GetActiveConfigSetting("CustomMethod_PreDelete");
                if (customMethodName != null)
                {
                    _Log.WriteLine("PdmObject.PerformAction ("
                        + Action
                        + "): calling pre-delete method '" + customMethodName
                        + "' on item '" + InternalItem.getType() + "'/'" + InternalItem.getID() + "'");

                    // call passed method
                    Item methodItem = _Innovator.newItem("Method", customMethodName);
                    methodItem.setProperty("Action", Action.ToString());
                    methodItem.setProperty("Type", InternalItem.getType());
                    methodItem.setProperty("Id", InternalItem.getID());
                    Item methodResult = methodItem.apply();
                    _ArasUtilObj.CheckItem(methodResult);
                    string infoString = methodResult.getProperty("InfoString");
                    // Only a non-null InfoString overwrites CustomMethodInfo; otherwise any
                    // earlier value is kept.
                    if (infoString != null)
                    {
                        _CustomMethodInfo = infoString;
                    }
                }
                else
                {
                    _Log.WriteLine("PdmObject.PerformAction ("
                        + Action
                        + "): not calling pre-delete method");
                }
            }

            // Both stay null unless this is a BOM part whose expansion succeeds; null disables the
            // lock check and the whole CAD cascade below.
            ICollection<PdmObject> cadDocs = null; // just used for delete so no mapping support since CustomMethod_PreDelete must be used anyway ...
            ICollection<PdmRelation> relations = null;

            string pdmMainClass = GetPdmMainClass();
            bool isCatiaFileType = _PdmSessionInfo.IsCatiaFileType(pdmMainClass);

            // get referenced CAD docs
            if (!isCatiaFileType && pdmMainClass == _PdmSessionInfo.GetArasBomObjectType())
            {
                // get CAD docs for structured BOM part
                PdmTree pdmTree = new PdmTree(_Innovator, _PdmSessionInfo, this, ref _ResponseXmlDoc, ref _Log);
                // Expands the configured part-to-CAD relation from this part with a PdmTree that
                // shares the response document. A failed expansion leaves cadDocs and relations
                // null.
                string partToCadRel = _PdmSessionInfo.GetPartToCadDocRelation();
                string msg = "";
                bool resultOk = pdmTree.Expand(partToCadRel, true, "", ref msg);
                if (resultOk)
                {
                    cadDocs = pdmTree.GetObjects();
                    relations = pdmTree.GetRelations();
                }

            }


            // check lock state of CAD docs only (if not dealing with part) as workaround for getting Delete to work
            if( _PdmSessionInfo.UseBomPartStructure() && cadDocs != null && Action == Action.Delete )
            {
                // For Delete with BOM part structure, a single CAD document locked by another user
                // aborts the whole action with an error item before anything is deleted.
                foreach( PdmObject cadDoc in cadDocs )
                {
                    if( cadDoc.IsLockedByAnotherUser )
                    {
                        _Log.WriteLine( "PdmObject.PerformAction -> CAD doc is locked by an other user" );
                        return _Innovator.newError( "The CAD document \"" + cadDoc.GetIdentifyingName() + "\"is locked by another user." );
                    }

                    _Log.WriteLine( "PdmObject.PerformAction -> CAD doc is not locked by an other user" );
                }
            }

            // ----- set action -----
            Item firstPerformActionResult = null; // used for return value
            // The id is captured before the delete or purge, so the change list records this
            // item's id.
            string internalItemID = InternalItem.getID();

            if (Action == Action.Delete)
            {
                // Deletes this item; for CATIA file types the helper also removes the native file
                // and thumbnail. A failed result is returned rather than thrown, and the CAD
                // cascade below still runs.
                firstPerformActionResult = DeleteItemInternal(_Innovator, InternalItem.getType(), InternalItem.getID(), isCatiaFileType); 
                firstPerformActionResult.getResult();
                if (!firstPerformActionResult.isError())
                {
                    ListOfChangedObjIds.Add(internalItemID);
                    ListOfChangedObjNames.Add(GetIdentifyingName(true));
                }
            }

            if (Action == Action.Purge)
            {
                // Purge has no CAD cascade below: only this item, and for file types its native
                // file and thumbnail, are purged.
                firstPerformActionResult = PurgeItemInternal(_Innovator, InternalItem.getType(), InternalItem.getID(), isCatiaFileType);
                firstPerformActionResult.getResult();
                if (!firstPerformActionResult.isError())
                {
                    ListOfChangedObjIds.Add(internalItemID);
                    ListOfChangedObjNames.Add(GetIdentifyingName(true));
                }
            }


            // ----- delete document structures if referenced CAD docs exist -----
            if (_PdmSessionInfo.UseBomPartStructure() 
                && cadDocs != null 
                && relations != null 
                && cadDocs.Count == relations.Count)
            {
                // The cascade runs only with BOM part structure and when the expansion produced as
                // many objects as relations. Purge falls through it untouched.
                if (Action == Action.Lock)
                {
                    foreach (PdmObject cadDoc in cadDocs)
                    {
                        // Fix for TACW-10974 Lock, Unlock CAD File
                        try
                        {
                            // get native_file: filename given in part and passed to client, but must be locked.
                            if (cadDoc.InternalItem != null)
                            {
                                // Each CAD document's native file is locked first, then the
                                // document itself. Both successes are recorded under the
                                // document's id, so one document can appear twice in the id list.
                                Item fileItem = cadDoc.InternalItem.getPropertyItem("native_file");
                                if (fileItem != null && !fileItem.isError())
                                {
                                    PdmObject nativeFile = new PdmObject(_Innovator, _PdmSessionInfo, ref fileItem, ref _ResponseXmlDoc, ref _Log);
                                    Item lockFileResult = nativeFile.BasicLock();
                                    if (!lockFileResult.isError())
                                    {
                                        PdmObject lockFilePdmObject = new PdmObject(_Innovator, _PdmSessionInfo, ref lockFileResult, ref _ResponseXmlDoc, ref _Log);
                                        ListOfChangedItems.Add(lockFilePdmObject);
                                        ListOfChangedObjIds.Add(cadDoc.InternalItem.getID());
                                        ListOfChangedObjNames.Add(cadDoc.GetIdentifyingName(true));
                                    }
                                }
                            }

                            // A PwbException from either lock is logged and the loop moves on, so
                            // one failing document stops neither the others nor the part lock
                            // below.
                            Item lockResult = cadDoc.BasicLock();
                            if (lockResult != null && !lockResult.isError())
                            {
                                PdmObject lockPdmObject = new PdmObject(_Innovator, _PdmSessionInfo, ref lockResult, ref _ResponseXmlDoc, ref _Log);
                                ListOfChangedItems.Add(lockPdmObject);
                                ListOfChangedObjIds.Add(cadDoc.InternalItem.getID());
                                ListOfChangedObjNames.Add(cadDoc.GetIdentifyingName(true));
                            }
                        }
                        catch (PwbException ex)
                        {
                            _Log.WriteLine("PdmObject.PerformAction (CAD doc '" + cadDoc + "' -> Lock failed (" + ex.Message + ")'");
                        }
                    }
                }
                else if (Action == Action.Unlock)
                {
                    foreach (PdmObject cadDoc in cadDocs)
                    {
                        try
                        {
                            // Unlock releases only the CAD documents, not their native files.
                            Item unlockResult = cadDoc.BasicUnlock();
                            if (!unlockResult.isError())
                            {
                                PdmObject unlockPdmObject = new PdmObject(_Innovator, _PdmSessionInfo, ref unlockResult, ref _ResponseXmlDoc, ref _Log);
                                ListOfChangedItems.Add(unlockPdmObject);
                                ListOfChangedObjIds.Add(cadDoc.InternalItem.getID());
                                ListOfChangedObjNames.Add(cadDoc.GetIdentifyingName(true));
                            }
                        }
                        catch (PwbException ex)
                        {
                            _Log.WriteLine("PdmObject.PerformAction (CAD doc '" + cadDoc + "' -> Unlock failed (" + ex.Message + ")'");
                        }
                    }
                }
                else if (Action == Action.Delete)
                {
                    // TACW-12818
                    // first delete all relations, then delete all related cad docs

                    // if there are no StructuredFlags set then targetObject is null; these outdated references have to be deleted, too!
                    foreach (PdmRelation rel in relations)
                    {
                        // Relations are deleted before the CAD documents they point to, and never
                        // remove files. Each delete runs through TryAction, so a failure becomes
                        // an error item that is skipped instead of aborting the loop.
                        string relID = rel.InternalItem.getID();

                        // delete CAD document relation
                        Item delRelResult = TryAction(() => DeleteItemInternal(_Innovator, rel.InternalItem.getType(), rel.InternalItem.getID(), false));
                        delRelResult.getResult();
                        if (!delRelResult.isError())
                        {
                            ListOfChangedRelIds.Add(relID);
                        }
                    }

                    foreach (PdmObject cadDoc in cadDocs)
                    {
                        // delete CAD document
                        string internalID = cadDoc.InternalItem.getID();
                        // CAD documents are deleted together with their native file and thumbnail.
                        // The result string is always logged, but failures are not recorded in the
                        // change lists.
                        Item delObjResult = TryAction(() => DeleteItemInternal(_Innovator, cadDoc.InternalItem.getType(), cadDoc.InternalItem.getID(), true));
                        string delResult = delObjResult.getResult();
                        _Log.WriteLine("PdmObject.PerformAction (CAD doc '" + internalID + "' -> DeleteObjResultString:'" + delResult +"'");
                        if (!delObjResult.isError())
                        {
                            ListOfChangedObjIds.Add(internalID);
                            ListOfChangedObjNames.Add(cadDoc.GetIdentifyingName(true));
                        }
                    }
                }
                else if (Action == Action.Promote)
                {
                    foreach (PdmObject cadDoc in cadDocs)
                    {
                        Item promotedItem;
                        // Each CAD document is promoted according to its own state. A state
                        // missing from the promote map yields an error item, so that document is
                        // skipped without stopping the loop.
                        Item promoteResult = PromoteItemInternal(cadDoc, out promotedItem);
                        string strResult = promoteResult.getResult();
                        if (!promoteResult.isError())
                        {
                            _ArasUtilObj.CheckItem(promotedItem);
                            PdmObject promotedObj = new PdmObject(_Innovator, _PdmSessionInfo, ref promotedItem, ref _ResponseXmlDoc, ref _Log);
                            ListOfChangedItems.Add(promotedObj);
                            ListOfChangedObjIds.Add(cadDoc.InternalItem.getID());
                            ListOfChangedObjNames.Add(cadDoc.GetIdentifyingName(true));
                        }
                        _Log.WriteLine("PdmObject.PerformAction (Promote): '" + strResult + "'");
                    }
                }
                else if (Action == Action.Revise)
                {
                    foreach (PdmObject cadDoc in cadDocs)
                    {
                        // Each CAD document gets its own revision. On success the new item is
                        // recorded against the old document's id, and for CATIA file types its
                        // native file is locked.
                        Item reviseResult = _ArasUtilObj.Revise(_Innovator, cadDoc.InternalItem);
                        if (!reviseResult.isError())
                        {
                            _ArasUtilObj.CheckItem(reviseResult); // throws exception if error occurs
                            PdmObject addedObject = new PdmObject(_Innovator, _PdmSessionInfo, ref reviseResult, ref _ResponseXmlDoc, ref _Log);
                            ListOfChangedItems.Add(addedObject);
                            ListOfChangedObjIds.Add(cadDoc.InternalItem.getID());
                            ListOfChangedObjNames.Add(cadDoc.GetIdentifyingName(true));

                            // Lock newly added item
                            if (addedObject.GetPdmMainClass() == _PdmSessionInfo.GetCatiaFileType()
                                && reviseResult != null)
                            {
                                LockRelatedFile(reviseResult);
                            }
                        }
                        else
                        {
                            _Log.WriteLine("PdmObject.PerformAction (Revise): '" + reviseResult.getErrorString() + "'");
                        }
                    }
                }
            } // if( referenced CAD docs exist )


            // Lock/unlock/promote/revise item only if not a referenced CAD doc exists (structured bom)
            // or not a the last delete was not possible
            if (Action == Action.Lock)
            {
                // The item itself is locked after its CAD documents. A CATIA file type also has
                // its native file locked, looked up through the original, pre-lock item.
                firstPerformActionResult = BasicLock();
                if (!firstPerformActionResult.isError())
                {
                    PdmObject addedObject = new PdmObject(_Innovator, _PdmSessionInfo, ref firstPerformActionResult, ref _ResponseXmlDoc, ref _Log);
                    ListOfChangedItems.Add(addedObject);
                    ListOfChangedObjIds.Add(InternalItem.getID());
                    ListOfChangedObjNames.Add(GetIdentifyingName(true));
                }

                if (GetPdmMainClass() == _PdmSessionInfo.GetCatiaFileType() && InternalItem != null)
                {
                    LockRelatedFile(InternalItem);
                }
            }
            else if (Action == Action.Unlock)
            {
                // Unlock of the item itself mirrors the lock path but leaves any native file
                // alone.
                firstPerformActionResult = BasicUnlock();
                if (!firstPerformActionResult.isError())
                {
                    PdmObject addedObject = new PdmObject(_Innovator, _PdmSessionInfo, ref firstPerformActionResult, ref _ResponseXmlDoc, ref _Log);
                    ListOfChangedItems.Add(addedObject);
                    ListOfChangedObjIds.Add(InternalItem.getID());
                    ListOfChangedObjNames.Add(GetIdentifyingName(true));
                }
            }
            else if (Action == Action.Promote)
            {
                Item promotedItem;
                // Uses the same promote map as for the CAD documents. The promoted item is
                // re-read, so the recorded object reflects the new state.
                firstPerformActionResult = PromoteItemInternal(this, out promotedItem);
                if (!firstPerformActionResult.isError())
                {
                    _ArasUtilObj.CheckItem(promotedItem);
                    PdmObject promotedObj = new PdmObject(_Innovator, _PdmSessionInfo, ref promotedItem, ref _ResponseXmlDoc, ref _Log);
                    ListOfChangedItems.Add(promotedObj);
                    ListOfChangedObjIds.Add(InternalItem.getID());
                    ListOfChangedObjNames.Add(GetIdentifyingName(true));
                }
            }
            else if (Action == Action.Revise)
            {
                // A failed revise returns at once, leaving any CAD documents already revised above
                // in place.
                Item reviseResult = _ArasUtilObj.Revise(_Innovator, InternalItem);
                if (reviseResult.isError())
                {
                    return reviseResult;
                }

                // Lock newly added item
                if (GetPdmMainClass() == _PdmSessionInfo.GetCatiaFileType() && reviseResult != null)
                {
                    LockRelatedFile(reviseResult);
                }

                _ArasUtilObj.CheckItem(reviseResult); // throws exception if error occurs

                PdmObject addedObject = new PdmObject(_Innovator, _PdmSessionInfo, ref reviseResult, ref _ResponseXmlDoc, ref _Log);
                ListOfChangedItems.Add(addedObject);
                ListOfChangedObjIds.Add(InternalItem.getID());
                ListOfChangedObjNames.Add(GetIdentifyingName(true));

                // Copy relationships from the old item to the new item
                PdmObject newPdmObj = new PdmObject(_Innovator, _PdmSessionInfo, ref reviseResult, ref _ResponseXmlDoc, ref _Log);
                
                // Get the relations 
                ICollection<PdmRelation> rels = ExpandStoredDocStrucRels();
                // The stored document-structure relations of the old item are recreated one by one
                // on the new revision; children whose target item is null are skipped.
                foreach (PdmRelation rel in rels) // for each related doc structure: create a new relation object
                {
                    PdmObject childObj = rel.GetTargetPdmObject();
                    if (childObj.InternalItem != null)
                    {
                        PdmRelation newRel;
                        newPdmObj.CopyRelation(childObj, rel, out  newRel);
                    }
                }
                
                // Set the final result for BomPart as result for the function call
                firstPerformActionResult = reviseResult;

            }

            // For Delete and Purge this is the result for this item; for the other actions it is
            // the result of acting on this item, never on a CAD document. Illegal would leave it
            // null.
            return firstPerformActionResult;

        } // PerformAction

        //-------------------------------------------------------------------------
        // ExpandStoredDocStrucRels
        //-------------------------------------------------------------------------
        public ICollection<PdmRelation> ExpandStoredDocStrucRels()
        {
            // Get stored document structure.
            string relationshipName = GetSessionInfoObj().GetCatiaDocStructMainClass();
            // Walks the CATIA document-structure relation with the AsSaved setting, the
            // save-structure flag set and no relation filter. A failed expansion is only logged,
            // and whatever relations the tree holds are still returned.
            Boolean saveStructureFlagRequiered = true;
            PdmTree pdmTree = new PdmTree(_Innovator, GetSessionInfoObj(), this, ref _ResponseXmlDoc, ref _Log);
            string msg = "";
            string relFilter = null;
            bool resultOk = pdmTree.Expand(relationshipName, relFilter, saveStructureFlagRequiered, "", "AsSaved", ref msg);
            if (!resultOk)
            {
                _Log.WriteLine("PdmObject.ExpandStoredDocStrucRels -> "+msg);
            }
            // Get list of CompRelThreeD (content of the "instance[...]" elements) of the saved document structure
            ICollection<PdmRelation> rels = pdmTree.GetRelations();
            return rels;
        }

        //-------------------------------------------------------------------------
        // CopyRelation
        //-------------------------------------------------------------------------
        public void CopyRelation(PdmObject ChildPdmObj, PdmRelation ExistingPdmRel, out PdmRelation NewPdmRel)
        {
            // Instance name, transformation and description are copied under their configured
            // attribute names. These three names must differ, because Dictionary.Add throws
            // ArgumentException on a repeated key.
            string attrName_InstanceName = GetSessionInfoObj().GetCatiaDocStructInstanceNameAttr();
            string attrName_InstanceTrafo = GetSessionInfoObj().GetCatiaDocStructTrafoAttr();
            string attrName_InstanceDesc = GetSessionInfoObj().GetCatiaDocStructInstanceDescAttr();
            string instNameExist = ExistingPdmRel.GetPdmAttrVal(attrName_InstanceName);
            string trafoExist = ExistingPdmRel.GetPdmAttrVal(attrName_InstanceTrafo);
            string descExist = ExistingPdmRel.GetPdmAttrVal(attrName_InstanceDesc);

            _Log.WriteLine("UpdateSubCmpRels.PerformAction -> copying '" + instNameExist + "' / '" + trafoExist + "' / '" + descExist + "'");

            IDictionary<string, string> attrs = new Dictionary<string, string>();
            attrs.Add(attrName_InstanceName, instNameExist);
            attrs.Add(attrName_InstanceTrafo, trafoExist);
            attrs.Add(attrName_InstanceDesc, descExist);

            // Set the copy of the classification
            string classExist = ExistingPdmRel.InternalItem.getProperty("classification");
            // Classification is copied only when the old relation has one, so an empty value is
            // never written.
            if (!string.IsNullOrEmpty(classExist))
            {
                attrs.Add("classification", classExist);
            }

            // Create new link item
            // NOTE: a new check out is performed -> time stamp is updated every time "Change assembly occurrence" is called
            // otherwise there would be another exception for structured parts
            string cadDocStructMainClass = GetSessionInfoObj().GetCatiaDocStructMainClass();
            // do not forget CATDocumentStructure, add a relationship of PwbCatiaDocumentStructure class instead
            Item linkItem = CreateRelation(ChildPdmObj.InternalItem, cadDocStructMainClass, attrs, ArasUtil.Versioning.False);

            // The link to the child is created with Versioning.False and wrapped as a relation
            // that shares the response document and log.
            NewPdmRel = new PdmRelation(_Innovator, GetSessionInfoObj(), linkItem, true, ref _ResponseXmlDoc, ref _Log);
        }

        //-------------------------------------------------------------------------
        // List[] helper properties
        //-------------------------------------------------------------------------
        public List<string> ListOfChangedObjIds
        {
            // Each change list is created on first access and never cleared here, so results from
            // several actions on the same object accumulate. ListOfChangedObjIds and
            // ListOfChangedObjNames are always appended in pairs and line up by index.
            get
            {
                if (_ListOfChangedObjIds == null)
                {
                    _ListOfChangedObjIds = new List<string>();
                }
                return _ListOfChangedObjIds;
            }
        }

        public List<string> ListOfChangedObjNames
        {
            get
            {
                if (_ListOfChangedObjNames == null)
                {
                    _ListOfChangedObjNames = new List<string>();
                }
                return _ListOfChangedObjNames;
            }
        }

        /// <summary>
        /// Filled only by the relation deletes of the Delete cascade.
        /// </summary>
        public List<string> ListOfChangedRelIds
        {
            get
            {
                if (_ListOfChangedRelIds == null)
                {
                    _ListOfChangedRelIds = new List<string>();
                }
                return _ListOfChangedRelIds;
            }
        }

        /// <summary>
        /// Holds wrapped result items of lock, unlock, promote and revise; deletes and purges add
        /// nothing here.
        /// </summary>
        public List<PdmObject> ListOfChangedItems
        {
            get
            {
                if (_ListOfChangedItems == null)
                {
                    _ListOfChangedItems = new List<PdmObject>();
                }
                return _ListOfChangedItems;
            }
        }

        // backing store / -fields
        private List<string> _ListOfChangedObjIds;
        private List<string> _ListOfChangedObjNames;
        private List<string> _ListOfChangedRelIds;
        private List<PdmObject> _ListOfChangedItems;


        /// <summary>
        /// Set data of object
        /// </summary>
        /// <param name="LoadedItem">Item of the object</param>
        /// <param name="FileItem">Item of the related file. Can be Item of File if object is normal PDM object, or Item of WTPart if object is CAD</param>
        public void SetLoadData(Item LoadedItem, Item FileItem)
        {
            // Pre-filling the cached file item lets GetFileItemOfPart skip its server lookup;
            // passing null leaves the lookup active.
            InternalFileItemOfPart = FileItem;
            SetLoadData(LoadedItem);
        }

        #region private helpers

        /// <summary>
        /// To lock the related CAD file for the given CAD document
        /// </summary>
        /// <param name="CadDocItem">CAD document for which the file will be locked</param>
        private void LockRelatedFile(Item CadDocItem)
        {
            // Only a non-error native_file property item is locked. The locked file is recorded
            // under the CAD document's id but with this object's identifying name.
            Item nativeFile = CadDocItem.getPropertyItem("native_file");
            if (nativeFile != null && !nativeFile.isError())
            {
                PdmObject file = new PdmObject(_Innovator, _PdmSessionInfo, ref nativeFile, ref _ResponseXmlDoc, ref _Log);
                Item lockFile = file.BasicLock();
                if (!lockFile.isError())
                {
                    PdmObject fileObject = new PdmObject(_Innovator, _PdmSessionInfo, ref lockFile, ref _ResponseXmlDoc, ref _Log);
                    ListOfChangedItems.Add(fileObject);
                    ListOfChangedObjIds.Add(CadDocItem.getID());
                    ListOfChangedObjNames.Add(GetIdentifyingName(true));
                }
            }
        }

        /// <summary>
        /// Delete CAD document or CAD document structure
        /// </summary>
        /// <param name="InnovatorObj"></param>
        /// <param name="PdmClass"></param>
        /// <param name="Obid"></param>
        /// <param name="DeleteRelatedFileObject"></param>
        /// <returns></returns>
        private Item DeleteItemInternal(Innovator InnovatorObj, string PdmClass, string Obid, bool DeleteRelatedFileObject)
        {
            // Delete thumbnails for catia part documents and also file objects associated with cad document (not wtpart or wtrelation)
            // Get thumbnail link value and related File move_id before deleting
            string thumbnailLink = null;
            Item nativeFile = null;
            // The thumbnail link and native file are read before the delete, because the delete
            // removes the item they come from; this read happens only when the related file is to
            // go too.
            if (DeleteRelatedFileObject)
            {
                Item item = InnovatorObj.getItemById(PdmClass, Obid);
                _ArasUtilObj.CheckItem(item, "Object of type " + PdmClass + " does not exist.");
                thumbnailLink = _ArasUtilObj.GetThumbnailLink(item);
                nativeFile = _ArasUtilObj.GetFileOfCadDoc(item);
            }

            // Delete native_file object (e.g. CAD part or drawing)
            // continue delete even if no file item is defined
            Item deleteResult = _ArasUtilObj.DeleteItem(InnovatorObj, PdmClass, Obid);
            
            // if a file object was in use it was not deleted, e.g. if another cad doc references it
            if (nativeFile != null)
            {
                // The native file delete goes through TryAction and its result is dropped, so a
                // file that cannot be deleted never fails the main delete.
                TryAction(() => _ArasUtilObj.DeleteItem(InnovatorObj, nativeFile.getType(), nativeFile.getID()));
            }

            // Delete thumbnail
            if ((deleteResult != null) && !deleteResult.isError())
            {
                // The thumbnail is removed only after the main delete succeeded. A link of 17
                // characters or fewer is left alone; a longer one has its first 17 characters
                // dropped and the rest used as the File id.
                if (!string.IsNullOrEmpty(thumbnailLink))
                {
                    // 1) '8ee06d120ec04d2580244de0a933f3d2'                                        = Length 32
                    // 2) '75951EAA444D46E9A1FFC88B74FB1593 8ee06d120ec04d2580244de0a933f3d2'       = Length 65, ID at start index = 33
                    // 3) 'vault:///?fileId=75951EAA444D46E9A1FFC88B74FB1593 8ee06d120ec04d2580244de0a933f3d2' length = 82, ID at start index = 50
                    if (thumbnailLink.Length > 17)
                    {
                        string thumbnailId = thumbnailLink.Substring(17);
                        TryAction(() => _ArasUtilObj.DeleteItem(InnovatorObj, "File", thumbnailId));
                    }
                }
            }
            // Only the main delete result is returned; native file and thumbnail outcomes are not
            // reported.
            return deleteResult;
        }

        /// <summary>
        /// Runs a secondary delete or purge; a failure comes back as an error item, which the
        /// callers log and skip.
        /// </summary>
        private Item TryAction(Func<Item> SecondaryAction)
        {
            // Only PwbException is converted and other exceptions propagate. The exception's own
            // error item is preferred; otherwise a new error is built from its message.
            try
            {
                return SecondaryAction();
            }
            catch (PwbException ex)
            {
                return ex.ErrorItem ?? _Innovator.newError(ex.Message);
            }
        }

        /// <summary>
        /// Purge CAD document or CAD document structure 
        ///  
        /// </summary>
        /// <param name="InnovatorObj">IOM Object</param>
        /// <param name="PdmClass"></param>
        /// <param name="Obid"></param>
        /// <param name="PurgeRelatedFileObject"></param>
        /// <returns></returns>
        private Item PurgeItemInternal(Innovator InnovatorObj, string PdmClass, string Obid, bool PurgeRelatedFileObject)
        {
            // Get thumbnail link value and related File move_id before deleting
            string thumbnailLink = string.Empty;
            Item nativefile = null;
            // Same sequence as DeleteItemInternal, but using the purge action and CheckItem
            // without a custom message.
            if (PurgeRelatedFileObject)
            {
                Item item = InnovatorObj.getItemById(PdmClass, Obid);
                _ArasUtilObj.CheckItem(item);
                thumbnailLink = _ArasUtilObj.GetThumbnailLink(item);
                nativefile = _ArasUtilObj.GetFileOfCadDoc(item);
            }

            Item purgeResult = _ArasUtilObj.SimpleAction(InnovatorObj, PdmClass, Obid, "purge");
            
            // if nativefile is not defined no native file is there eg. WTPart document
            if (nativefile != null)
            {
                // As in the delete helper, a failing native file purge is swallowed and does not
                // affect the returned result.
                TryAction(() => _ArasUtilObj.SimpleAction(InnovatorObj, nativefile.getType(), nativefile.getID(), "purge"));
            }

            if ((purgeResult != null) && !purgeResult.isError())
            {
                if (!string.IsNullOrEmpty(thumbnailLink))
                {
                    // 1) '8ee06d120ec04d2580244de0a933f3d2'                                        = Length 32
                    // 2) '75951EAA444D46E9A1FFC88B74FB1593 8ee06d120ec04d2580244de0a933f3d2'       = Length 65, ID at start index = 33
                    // 3) 'vault:///?fileId=75951EAA444D46E9A1FFC88B74FB1593 8ee06d120ec04d2580244de0a933f3d2' length = 82, ID at start index = 50
                    if (thumbnailLink.Length > 17)
                    {
                        string thumbnailId = thumbnailLink.Substring(17);
                        TryAction(() => _ArasUtilObj.SimpleAction(InnovatorObj, "File", thumbnailId, "purge"));
                    }
                }
            }

            // Only the main purge result comes back.
            return purgeResult;
        }

        /// <summary>
        /// Promote CAD document
        /// </summary>
        /// <param name="PdmObjToBePromoted"></param>
        /// <param name="PromotedItem"></param>
        /// <returns></returns>
        private Item PromoteItemInternal(PdmObject PdmObjToBePromoted, out Item PromotedItem)
        {
            Dictionary<string, string> lifecycleStatesForPromote = null;
            _PdmSessionInfo.GetLifecycleStatesForPromote(out lifecycleStatesForPromote);
            string name = PdmObjToBePromoted.GetIdentifyingName(true);
            Item promoteResult = null;
            string lifecycleState = PdmObjToBePromoted.GetPdmAttrVal("state");

            // The promote map gives the target state for each allowed current state. An unlisted
            // state returns an error item and a null PromotedItem instead of throwing; for
            // example, if state S maps to T, the item is promoted to T.
            if (!lifecycleStatesForPromote.ContainsKey(lifecycleState))
            {
                _Log.WriteLine("Promote.PerformAction -> can not promote object '"
                    + name + "' (lifecycle state is '" + lifecycleState + "')");
                promoteResult = _Innovator.newError(name + " can not be promoted from life cycle state '"
                    + lifecycleState + "'");
                PromotedItem = null;
                return promoteResult;
            }

            string sTargetState = lifecycleStatesForPromote[lifecycleState];
            string comment = "";
            Item actualItem = PdmObjToBePromoted.InternalItem;
            // Promotes with an empty comment. The item is then read again by id, and that fresh
            // read, not the promote result, becomes PromotedItem.
            promoteResult = actualItem.promote(sTargetState, comment);
            _ArasUtilObj.CheckItem(promoteResult);
            PromotedItem = _Innovator.getItemById(actualItem.getType(), actualItem.getID());
            _ArasUtilObj.CheckItem(PromotedItem, "Object of type " + actualItem.getType() + " does not exist.");
            return promoteResult;
        }

        /// <summary>
        /// Retrieve the translated name of a certain Aras Property;
        /// Extracts the according attribute of the Catia file in the Catia structure. 
        /// (Not only the file item, but also asm or wtpart refering to this file). 
        /// The result will contain only one line for each translation.
        /// Important to be used in case of the definition of columns in the customized Integrator/Bom List columns dialog!
        /// </summary>
        /// <param name="InnovatorObj"></param>
        /// <param name="PdmType"></param>
        /// <param name="PropertyName"></param>
        /// <returns></returns>
        private string GetPropertyDisplayName(Innovator InnovatorObj, string PdmType, string PropertyName)
        {
            // get actual parameter name e.g. Part_Name --> name --> Part.name
            // .property.name.label contains "Part Name" of request casa_name -> "Part.casa_name"
            string attrName = GetSessionInfoObj().GetMappedAttrName(PropertyName);
            // The AML selects the Property of the named ItemType whose name is the mapped
            // attribute name. Both values are XML-escaped with SecurityElement.Escape, so quotes
            // or angle brackets cannot break the query.
            string amlQuery = "<AML><Item type=\"Property\" action=\"get\" select=\"keyed_name,label\">";
            amlQuery += "<source_id><Item type=\"ItemType\" action=\"get\" select=\"keyed_name,label\"><keyed_name condition=\"eq\">";
            amlQuery += System.Security.SecurityElement.Escape(PdmType) + "</keyed_name></Item></source_id>";
            amlQuery += "<name condition=\"eq\">";
            amlQuery += System.Security.SecurityElement.Escape(attrName) + "</name></Item></AML>";

            Item resultRow = InnovatorObj.applyAML(amlQuery);

            // No answer, or an error item (Aras also returns one when nothing matches), falls back
            // to the unmapped name passed in.
            if (resultRow == null || resultRow.isError())
            {
                // request did not make any sense, unable to answer
                return PropertyName;
            }

            // assert success
            Item nameProperty = resultRow.getItemByIndex(0);
            // mutli-valued properties might result in several lines (properties); return the first entry

            string label = nameProperty.getProperty("label");

            // Only the first matching property's label is used; an empty label again falls back to
            // the passed name.
            if (!String.IsNullOrEmpty(label) && label.Length > 0)
            {
                return label;
            }

            return PropertyName;
        } // End: GetPropertyDisplayName

        #endregion private helpers

        #endregion methods
    } // class PdmObject
} // namespace
