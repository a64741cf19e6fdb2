using System;
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;
using PwbServerAddin.Base;
using PwbArasCommon;

namespace PwbServerAddin.PdmActions
{
    /// <summary>
    /// A PsnNode plus the corresponding PDM objects to be used for synchronizing PDM.
    /// </summary>
    abstract class StructurePsnNodeForSync : BaseSynchNode
    {
        //The CATIA PSN node:
        protected PsnNodeForSync _PsnNode;

        //The catia data in the Drawing:
        protected DrwNodeForSync _DrwNode;

        //The part pdm node:
        protected PdmNodeForSync _PartPdmNode;
        //The file pdm node:
        protected PdmNodeForSync _FilePdmNode;

        //The instance PDM node:
        protected InstanceInfoNodeForSync _InstanceInfoNode;

        //The structure PDM node:
        protected PdmNodeForSync _StructRelNode;

        //A reference to the XML element containing the main PsnNode:
        protected XmlElement _RequestMainPsnNodeXmlElement;
        //A reference to the list of PDM objects that this class has created:
        protected List<PdmObject> _NewlyCreatedPdmObjs;
        //A reference to the list of PDM relations that this class has created:
        protected List<PdmRelation> _NewlyCreatedPdmRels;
        //A reference to the list of nodes for currently referenced CATIA/PWB files in the request:
        protected HashSet<RefCatiaFileNodeForSync> _RefCatiaFileNodes;
        //A reference to a list of user messages to be returned with the response:
        protected List<UserMessage> _UserMessages;
        //A variable to give the status result of the transaction:
        protected TransactionStatus _Status;

        //The Xml tag (in camel case) of the element corresponding to this object. Must be set in subclass constructor.
        protected string _XmlTag;

        //A dictionary of the attributes to be set on the PDM dialog:
        protected IDictionary<string, string> _PartDialogAttributes;
        //A dictionary of the attributes to be set on the CadDocument dialog:
        protected IDictionary<string, string> _CadDocDialogAttributes;

        private bool _NewVersionHasBeenCreated;
        private string _OldVersionId;

        /// <summary>
        /// Constructor parsing a XmlElement that represents a "psnNode" node.
        /// </summary>
        /// <param name="RequestMainPsnNodeXmlElement">The call represents the psnNode element of the request for the Main part with its child nodes.</param>
        /// <param name="NewlyCreatedPdmObjs">A reference to a list of the objects that this action has created before the call to this constructor.</param>
        /// <param name="NewlyCreatedPdmRels">A reference to a list of the relationships that this action has created before the call to this constructor.</param>
        /// <param name="RefCatiaFileNodes">A reference to a list of the reference catia files received so for (before this call).</param>
        /// <param name="UserMessages">A reference to a list of user message to communicate to the CATIA client.</param>
        /// <param name="Status">A reference to a variable that gives the status of the transaction.</param>
        /// <param name="Log">A reference to the an error log written to by this constructor and the component object graph created by it.</param>
        public StructurePsnNodeForSync(Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, XmlElement RequestMainPsnNodeXmlElement,
            ref XmlElement ResponseFunctionXmlElement, 
            ref List<PdmObject> NewlyCreatedPdmObjs, ref List<PdmRelation> NewlyCreatedPdmRels, ref HashSet<RefCatiaFileNodeForSync> RefCatiaFileNodes, ref List<UserMessage> UserMessages, 
            ref TransactionStatus Status, ref TempFileWriter Log)
            :base(InnovatorObj, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref Log)
        {
            _RequestMainPsnNodeXmlElement = RequestMainPsnNodeXmlElement;

            XmlUtil XmlUtilObj = new XmlUtil();

            // Each child element is optional. A missing element leaves its field null, so callers
            // must null-check before use.
            XmlElement PsnNodeXmlElement = XmlUtilObj.GetFirstChildXmlElement(_RequestMainPsnNodeXmlElement, "psnNode");
            if (PsnNodeXmlElement != null)
            {
                _PsnNode = new PsnNodeForSync(PsnNodeXmlElement, InnovatorObj, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref UserMessages, ref Log);
            }

            XmlElement DrwNodeXmlElement = XmlUtilObj.GetFirstChildXmlElement(_RequestMainPsnNodeXmlElement, "drwNode");
            if (DrwNodeXmlElement != null)
            {
                _DrwNode = new DrwNodeForSync(DrwNodeXmlElement, InnovatorObj, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref UserMessages, ref Log);
            }

            XmlElement PartPdmNodeXmlElement = XmlUtilObj.GetFirstChildXmlElement(RequestMainPsnNodeXmlElement, "partPdmNodeForSync");
            if (PartPdmNodeXmlElement != null)
            {
                _PartPdmNode = new PdmNodeForSync(PartPdmNodeXmlElement, InnovatorObj, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref UserMessages, ref Log);
            }

            XmlElement FilePdmNodeXmlElement = XmlUtilObj.GetFirstChildXmlElement(RequestMainPsnNodeXmlElement, "filePdmNodeForSync");
            if (FilePdmNodeXmlElement != null)
            {
                _FilePdmNode = new PdmNodeForSync(FilePdmNodeXmlElement, InnovatorObj, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref UserMessages, ref Log);
            }

            XmlElement InstanceInfoNodeXmlElement = XmlUtilObj.GetFirstChildXmlElement(RequestMainPsnNodeXmlElement, "psnInstanceInformation");
            if (InstanceInfoNodeXmlElement != null)
            {
                _InstanceInfoNode = new InstanceInfoNodeForSync(InstanceInfoNodeXmlElement, InnovatorObj, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref UserMessages, ref Log);
            }

            XmlElement StructRelXmlElement = XmlUtilObj.GetFirstChildXmlElement(RequestMainPsnNodeXmlElement, "structRelPdmNodeForSync");
            if (StructRelXmlElement != null)
            {
                _StructRelNode = new PdmNodeForSync(StructRelXmlElement, InnovatorObj, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref UserMessages, ref Log);
            }

            _NewlyCreatedPdmObjs = NewlyCreatedPdmObjs;
            _NewlyCreatedPdmRels = NewlyCreatedPdmRels;
            _RefCatiaFileNodes = RefCatiaFileNodes;
            _UserMessages = UserMessages;
            _Status = Status;


            //Handle the attributes on the dialog:
            PdmNodeUtil PdmNodeUtilObj = new PdmNodeUtil();
            string SessionInfoCatiaFileType = PdmSessionInfoObj.GetCatiaFileType();
            // With no "d" elements, both dialog dictionaries stay null. Every later user must cope
            // with that.
            List<XmlElement> DialogElements = XmlUtilObj.GetChildXmlElements(RequestMainPsnNodeXmlElement, "d");
            foreach (XmlElement DialogElement in DialogElements)
            {
                string DialogClass = DialogElement.GetAttribute("class");
                string MainClass = PdmNodeUtilObj.GetPdmMainClass(DialogClass);
                // Each "d" element is routed by its main class. If several elements map to the
                // same class, the last one overwrites the earlier ones. Elements of any other
                // class are ignored.
                if (MainClass == "Part")
                {
                    _PartDialogAttributes = XmlUtilObj.GetDialogNodeValues(DialogElement);
                }
                else if (MainClass == SessionInfoCatiaFileType)
                {
                    _CadDocDialogAttributes = XmlUtilObj.GetDialogNodeValues(DialogElement);
                }
            }

            _NewVersionHasBeenCreated = false;
            _OldVersionId = "";

            if (_PartDialogAttributes != null)
            {
                foreach (KeyValuePair<string, string> Entry in _PartDialogAttributes)
                {
                    _Log.WriteLine("_PartDialogAttributes: '" + Entry.Key + "' / '" + Entry.Value + "'");
                }
            }
            if (_CadDocDialogAttributes != null)
            {
                foreach (KeyValuePair<string, string> Entry in _CadDocDialogAttributes)
                {
                    _Log.WriteLine("_CadDocDialogAttributes: '" + Entry.Key + "' / '" + Entry.Value + "'");
                }
            }
        }

        /// <summary>
        /// Tells whether this node and aNode refer to the same CATIA file, compared by exact file
        /// name.
        /// </summary>
        public bool ContainsCatiaFile(StructurePsnNodeForSync aNode)
        {
            //Determine the CATIA file name:
            string CatiaFileName = null;
            if (aNode.PsnNode != null) 
            {
                CatiaFileName = aNode.PsnNode.CatiaFileName;
            }
            // When the node has both a PSN node and a drawing node, the drawing's CATIA file name
            // wins, because it is assigned last.
            if (aNode._DrwNode != null)
            {
                CatiaFileName = aNode._DrwNode.CatiaFileName;
            }

            // A node with neither a PSN node nor a drawing node matches nothing, not even itself.
            if (CatiaFileName == null)
            {
                return false;
            }

            // This node compares by its own PSN node first and uses its drawing node only when it
            // has no PSN node. The two sides are resolved in different orders. A node whose PSN
            // node and drawing node name different files therefore matches by different names,
            // depending on which side of the call it is on.
            if (PsnNode != null)
            {
                return (PsnNode.CatiaFileName == CatiaFileName);
            }
            else if (_DrwNode != null)
            {
                return (_DrwNode.CatiaFileName == CatiaFileName);
            }
            return false;
        }

        public PdmNodeForSync PartPdmNode
        {
            get { return _PartPdmNode; }
            set { _PartPdmNode = value; }
        }

        public PdmNodeForSync FilePdmNode
        {
            get { return _FilePdmNode; }
            set { _FilePdmNode = value; }
        }

        public InstanceInfoNodeForSync InstanceInfoNode
        {
            get { return _InstanceInfoNode; }
            set { _InstanceInfoNode = value; }
        }

        public PdmNodeForSync StructRelNode
        {
            get { return _StructRelNode; }
            set { _StructRelNode = value; }
        }

        public PsnNodeForSync PsnNode
        {
            get { return _PsnNode; }
            set { _PsnNode = value; }
        }

        public bool NewVersionHasBeenCreated
        {
            get { return _NewVersionHasBeenCreated; }
            set { _NewVersionHasBeenCreated = value; }
        }

        public string OldVersionId
        {
            get { return _OldVersionId; }
            set { _OldVersionId = value; }
        }

        public IDictionary<string, string> PartDialogAttributes
        {
            get { return _PartDialogAttributes; }
            set { _PartDialogAttributes = value; }
        }

        public TransactionStatus Status
        {
            get { return _Status; }
        }

        /// <summary>
        /// Gets the PwbXmlResponse corresponding to this object.
        /// </summary>
        /// <returns>PwbXmlResponse corresponding to this object.</returns>
        public virtual XmlElement GetResponseXmlElement()
        {
            XmlDocument XmlDoc = _ResponseFunctionXmlElement.OwnerDocument;

            // _XmlTag must already be set by the subclass constructor when this runs.
            XmlElement XmlElementToReturn = XmlDoc.CreateElement(_XmlTag);
            if (_PartPdmNode != null)
            {
                // A part node without a PDM key is left out of the reply entirely. The PSN,
                // drawing and file nodes are appended whenever they exist.
                if (!string.IsNullOrEmpty(_PartPdmNode.PdmKey))
                {
                    XmlElement XmlPartPdmElement = _PartPdmNode.GetResponseXmlElement();
                    if (XmlPartPdmElement != null)
                    {
                        XmlElementToReturn.AppendChild(XmlPartPdmElement);
                    }
                }
            }
            if (_PsnNode != null)
            {
                XmlElement XmlPsnElement = _PsnNode.GetResponseXmlElement();
                XmlElementToReturn.AppendChild(XmlPsnElement);
            }
            if (_DrwNode != null)
            {
                XmlElement XmlDrwElement = _DrwNode.GetResponseXmlElement();
                XmlElementToReturn.AppendChild(XmlDrwElement);
            }
            if (_FilePdmNode != null)
            {
                XmlElement XmlFilePdmElement = _FilePdmNode.GetResponseXmlElement();
                XmlElementToReturn.AppendChild(XmlFilePdmElement);
            }
            return XmlElementToReturn;
        }
    }


    /// <summary>
    /// A PsnNode plus the corresponding PDM objects to be used for synchronizing PDM.
    /// The main strucutre node contains a part and a file.
    /// </summary>
    class MainStrucPsnNodeForSync : StructurePsnNodeForSync
    {
        string _PartNumber;

        /// <summary>
        /// Constructor parsing a XmlElement that represents a "mainPsnNode" node.
        /// </summary>
        /// <param name="RequestMainPsnNodeXmlElement">The call represents the MainPsnNode element of the request for the Main part with its child nodes.</param>
        /// <param name="NewlyCreatedPdmObjs">A reference to a list of the objects that this action has created before the call to this constructor.</param>
        /// <param name="NewlyCreatedPdmRels">A reference to a list of the relationships that this action has created before the call to this constructor.</param>
        /// <param name="RefCatiaFileNodes">A reference to a list of the reference catia files received so for (before this call).</param>
        /// <param name="UserMessages">A reference to a list of user message to communicate to the CATIA client.</param>
        /// <param name="Status">A reference to a variable that gives the status of the transaction.</param>
        /// <param name="Log">A reference to the an error log written to by this constructor and the component object graph created by it.</param>
        public MainStrucPsnNodeForSync(Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, XmlElement RequestMainPsnNodeXmlElement, string PartNumber,
            ref XmlElement ResponseFunctionXmlElement, 
            ref List<PdmObject> NewlyCreatedPdmObjs, ref List<PdmRelation> NewlyCreatedPdmRels, ref HashSet<RefCatiaFileNodeForSync> RefCatiaFileNodes, ref List<UserMessage> UserMessages,
            ref TransactionStatus Status, ref TempFileWriter Log)
            : base(InnovatorObj, PdmSessionInfoObj, RequestMainPsnNodeXmlElement,
            ref ResponseFunctionXmlElement, 
            ref NewlyCreatedPdmObjs, ref NewlyCreatedPdmRels, ref RefCatiaFileNodes, ref UserMessages, ref Status, ref Log)
        {
            // This fixes the reply element name for the main node. The base class leaves _XmlTag
            // for the subclass to set.
            _XmlTag = "mainPsnNodeForSync";

            //A bit of cosmetic touch-up:
            if (_FilePdmNode != null)
            {
                // This only renames the file node's element in the reply.
                _FilePdmNode.XmlTag = "mainFilePdmNodeForSync";
            }

            _PartNumber = PartNumber;
        }

        /// <summary>
        /// Only the exact string "true" counts. A missing attribute or any other value means not a
        /// BOM.
        /// </summary>
        public bool IsBOM()
        {
            string IsBomStr = _RequestMainPsnNodeXmlElement.GetAttribute("isBom");
            if(IsBomStr == "true")
                return true;
            return false;
        }

        /// <summary>
        /// Same rule as IsBOM: only the exact string "true" marks a standard part.
        /// </summary>
        public bool IsStandardPart()
        {
            string IsStandardPartStr = _RequestMainPsnNodeXmlElement.GetAttribute("isStandardPart");
            if (IsStandardPartStr == "true")
                return true;
            return false;
        }

        /// <summary>
        /// Creates a relation of the given class from this node's parent object (part or main file)
        /// to the child file. If needed, it first moves the parent to a new generation.
        /// </summary>
        public PdmRelation CreateRelationToChildNode(string RelationClass, PdmNodeForSync FilePdmNode, IDictionary<string, string> Attributes)
        {
            PdmObject ParentPdmObj = null;
            // In a BOM, relations hang from the part. Otherwise they hang from the main file.
            if (IsBOM())
            {
                ParentPdmObj = _PartPdmNode.GetPdmObject();
            }
            else
            {
                ParentPdmObj = _FilePdmNode.GetPdmObject();
            }
            PdmNodeForSync ParentPdmNode = IsBOM() ? _PartPdmNode : _FilePdmNode;

            //If a new version is to be created, then create it:
            if (ParentPdmObj.CreateNewVersion && ParentPdmObj.IsVersioningEnabled())
            {
                PdmObject NewPdmObj = ParentPdmObj.CreateNewGeneration(true);

                // Without a new revision, the parent's node takes over the new generation in
                // place. With a new revision, the relations superseded by it are recorded as newly
                // created, so they are handled with the rest of this transaction.
                if (!ParentPdmObj.IsNewRevisionCreated())
                {
                    ParentPdmNode.ReplacePdmObject(ref NewPdmObj);
                }
                else
                {
                    PdmTreeUtil TreeUtilObj = new PdmTreeUtil();
                    ICollection<PdmRelation> SupersededRelations = TreeUtilObj.GetSupersededRelations(_Innovator, _PdmSessionInfoObj, 
                        ref _ResponseXmlDocument, ref _Log, ParentPdmObj, NewPdmObj);

                    _NewlyCreatedPdmRels.AddRange(SupersededRelations);
                }
                _NewlyCreatedPdmObjs.Add(NewPdmObj);

                // From here on the relation is attached to the new generation, not to the object
                // it came from.
                ParentPdmObj = NewPdmObj; 
            }
            Item ChildFilePdmNodeItem = FilePdmNode.GetPdmObject().InternalItem;

            PdmRelation RelationObj = null;
            try
            {
                // The relation itself is created without versioning.
                Item NewRelationItem = ParentPdmObj.CreateRelation(ChildFilePdmNodeItem, RelationClass, Attributes, ArasUtil.Versioning.False);
                RelationObj = new PdmRelation(_Innovator, GetSessionInfo(), ParentPdmObj, NewRelationItem, FilePdmNode.GetPdmObject(), true, ref _ResponseXmlDocument, ref _Log);

                //Lock the relation.
                RelationObj.BasicLock();

                _NewlyCreatedPdmRels.Add(RelationObj);
                _UserMessages.Add(new UserMessage("Created relation of type \"" + RelationClass + "\".", MessageType.Information));
            }
            catch
            {
                _UserMessages.Add(new UserMessage("Could not create the relation of type '" + RelationClass + "'.", MessageType.Error));
                _Status = TransactionStatus.FAILED;
            }
            return RelationObj;
        }

        /// <summary>
        /// Processes this object occording to what is actually in PDM, but not what exists locally.
        /// Transactions can be committed after that without corrupting the database.
        /// </summary>
        /// <param name="CreateNewVersion">States if new versions are to be created if they can be created.</param>
        public void Process(bool CreateNewVersion)
        {
            // In the non-BOM case only the main file is created or versioned, and the method
            // returns early. A missing file node or PSN node makes this a no-op.
            if(!IsBOM()) //When it is not a BOM, there is only the main file that matters:
            {
                if(_FilePdmNode != null && _PsnNode != null)
                {
                    if (_FilePdmNode.PdmStatus == PdmStatus.NOT_IN_PDM)
                    {
                        _UserMessages.Add(new UserMessage("No file PDM item exists yet, creating it.", MessageType.Information));
                        _FilePdmNode.CreatePdmNode(_PsnNode, ref _NewlyCreatedPdmObjs, ref _RefCatiaFileNodes, ref _Log, _PartDialogAttributes, _CadDocDialogAttributes);
                    }
                    else if (_FilePdmNode.PdmStatus == PdmStatus.EXISTING)
                    {
                        // A new version needs all three: the caller allows it, the file node
                        // allows it at sync, and the CATIA side reports a modification.
                        if (CreateNewVersion && _FilePdmNode.CreateNewVersionAtSync && _PsnNode.IsModified)
                        {
                            // The id is captured before versioning, because afterwards the node
                            // holds the new item.
                            OldVersionId = _FilePdmNode.GetPdmObject().InternalItem.getID();
                            _FilePdmNode.CreateNewVersion(_PsnNode, ref _NewlyCreatedPdmObjs, ref _RefCatiaFileNodes, ref _Log, _CadDocDialogAttributes);

                            //Must be related after revising - these changes should not get into the database anyway...
                            if (_StructRelNode != null)
                            {
                                // The existing structure relation points at the old version.
                                // Marking it NOT_IN_PDM keeps it from being written back for the
                                // new one.
                                _StructRelNode.PdmStatus = PdmStatus.NOT_IN_PDM;
                            }

                            _FilePdmNode.PdmStatusString = "EXISTING";
                            _FilePdmNode.PdmStatus = PdmStatus.EXISTING;
                            // The key is re-read from the new item so the reply refers to the new
                            // version's id.
                            _FilePdmNode.PdmKey = _FilePdmNode.GetPdmObject().InternalItem.getID();

                            NewVersionHasBeenCreated = true;
                        }
                    }
                }
                return;
            }

            //Now, the part is main:
            if (_PartPdmNode.PdmStatus == PdmStatus.NOT_IN_PDM)
            {
                // The part number is added only when the dialog did not already supply that
                // attribute, so a dialog value takes precedence.
                if (_PartDialogAttributes == null)
                {
                    _PartDialogAttributes = new Dictionary<string, string>();
                }
                string BomPartNumberAttr = _PdmSessionInfoObj.GetBomPartNumberAttr();
                if (!_PartDialogAttributes.ContainsKey(BomPartNumberAttr))
                {
                    _PartDialogAttributes.Add(BomPartNumberAttr, _PartNumber);
                }
                // Standard parts are never created here. The existing part is queried by part
                // number, and its document is taken from it.
                if(!IsStandardPart())
                {
                    _UserMessages.Add(new UserMessage("No part PDM item exists yet, creating it.", MessageType.Information));
                    _PartPdmNode.CreatePdmNode(_PsnNode, ref _NewlyCreatedPdmObjs, ref _RefCatiaFileNodes, ref _Log, _PartDialogAttributes, _CadDocDialogAttributes);
                }
                else //Action when the part is standard:
                {
                    _UserMessages.Add(new UserMessage("Standard part PDM item exists, querying for it.", MessageType.Information));
                    _PartPdmNode.QueryExistingStandardPart(_PsnNode, _PartNumber);

                    // Expanding the existing document usually leaves the file node no longer NOT_IN_PDM,
                    // in which case the block below is skipped.
                    if (_FilePdmNode != null)
                    {
                        _UserMessages.Add(new UserMessage("Standard part file PDM item exists, expanding for it.", MessageType.Information));
                        _FilePdmNode.ExpandExistingDocument(_PartPdmNode);
                    }
                }
            }

            //Now, process the document (drawing) if it exists:
            if (_FilePdmNode != null && _FilePdmNode.PdmStatus == PdmStatus.NOT_IN_PDM)
            {
                _UserMessages.Add(new UserMessage("No main file PDM item exists yet, creating it.", MessageType.Information));

                //Notify the file that it is the CAD document of a standard part:
                PdmObject PartPdmObj = _PartPdmNode.GetPdmObject();
                // The flag must be set before the file is created so that creation can treat it as
                // a standard part document.
                if (PartPdmObj != null)
                {
                    if (PartPdmObj.IsStandardPart())
                    {
                        _FilePdmNode.IsStandardPart = true;
                    }
                }

                _FilePdmNode.CreatePdmNode(_PsnNode, ref _NewlyCreatedPdmObjs, ref _RefCatiaFileNodes, ref _Log, _PartDialogAttributes, _CadDocDialogAttributes);

                string PartToCadRel = GetSessionInfo().GetPartToCadDocRelation();

                try
                {
                    _UserMessages.Add(new UserMessage("No relation exists between part and main file yet, creating it.", MessageType.Information));
                    // The relation goes from the part to this file because this branch only runs
                    // for BOMs.
                    CreateRelationToChildNode(PartToCadRel, _FilePdmNode, null);
                }
                catch (PwbException EObj)
                {
                    // A PDM error item gives a more specific text than the exception message, so
                    // it is preferred when present. The message is reported as information only
                    // and does not change the status.
                    string ErrString = (EObj.ErrorItem != null) ? EObj.ErrorItem.getErrorString() : EObj.Message;
                    _UserMessages.Add(new UserMessage(ErrString, MessageType.Information));
                }
            }
        }
    }

    /// <summary>
    /// A PsnNode plus the corresponding PDM objects to be used for synchronizing PDM.
    /// </summary>
    class ChildStrucPsnNodeForSync : StructurePsnNodeForSync
    {
        //The relation between the child part and child file:
        PdmRelation _PartToFilePdmRelation;

        /// <summary>
        /// Constructor parsing a XmlElement that represents a "struc------Node" node.
        /// </summary>
        /// <param name="RequestMainPsnNodeXmlElement">The call represents the struc-Node element of the request for the Main part with its child nodes.</param>
        /// <param name="NewlyCreatedPdmObjs">A reference to a list of the objects that this action has created before the call to this constructor.</param>
        /// <param name="NewlyCreatedPdmRels">A reference to a list of the relationships that this action has created before the call to this constructor.</param>
        /// <param name="RefCatiaFileNodes">A reference to a list of the reference catia files received so for (before this call).</param>
        /// <param name="UserMessages">A reference to a list of user message to communicate to the CATIA client.</param>
        /// <param name="Status">A reference to a variable that gives the status of the transaction.</param>
        /// <param name="Log">A reference to the an error log written to by this constructor and the component object graph created by it.</param>
        public ChildStrucPsnNodeForSync(Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, XmlElement RequestMainPsnNodeXmlElement, string XmlTag,
            ref XmlElement ResponseFunctionXmlElement, 
            ref List<PdmObject> NewlyCreatedPdmObjs, ref List<PdmRelation> NewlyCreatedPdmRels, ref HashSet<RefCatiaFileNodeForSync> RefCatiaFileNodes, ref List<UserMessage> UserMessages,
            ref TransactionStatus Status, ref TempFileWriter Log)
            : base(InnovatorObj, PdmSessionInfoObj, RequestMainPsnNodeXmlElement, 
            ref ResponseFunctionXmlElement, 
            ref NewlyCreatedPdmObjs, ref NewlyCreatedPdmRels, ref RefCatiaFileNodes, ref UserMessages, ref Status, ref Log)
        {
            _XmlTag = XmlTag;

            //A bit of cosmetic touch-up:
            if (_FilePdmNode != null)
            {
                _FilePdmNode.XmlTag = "auxFilePdmNodeForSync";
            }
        }

        public bool HasBeenDeletedInCatia()
        {
            // The client marks a removed child by sending the part number "DELETED".
            return (_PsnNode != null && _PsnNode.CatiaPartNumber == "DELETED");
        }
        
        /// <summary>
        /// Creates the aux file in PDM or gives it a new version, depending on its status.
        /// </summary>
        public void Process(IDictionary<string, string> PartDialogAttributesObj, bool CreateNewVersion)
        {
            // The caller's dialog attributes replace those parsed from this node's own request. A
            // null argument clears them.
            PartDialogAttributes = PartDialogAttributesObj;

            // Any status other than NOT_IN_PDM is treated as existing.
            if (_FilePdmNode.PdmStatus == PdmStatus.NOT_IN_PDM)
            {
                _UserMessages.Add(new UserMessage("No aux file PDM item exists yet, creating it.", MessageType.Information));
                _FilePdmNode.CreatePdmNode(_PsnNode, ref _NewlyCreatedPdmObjs, ref _RefCatiaFileNodes, ref _Log, _PartDialogAttributes, _CadDocDialogAttributes);
            }
            else
            {
                // Same three conditions as for the main file. Here the structure relation is left
                // untouched.
                if (CreateNewVersion && _FilePdmNode.CreateNewVersionAtSync && _PsnNode.IsModified)
                {
                    _UserMessages.Add(new UserMessage("New version of aux file is created in PDM: " + _FilePdmNode.GetPdmObject().GetIdentifyingName(), MessageType.Information));

                    OldVersionId = _FilePdmNode.GetPdmObject().InternalItem.getID();
                    _FilePdmNode.CreateNewVersion(_PsnNode, ref _NewlyCreatedPdmObjs, ref _RefCatiaFileNodes, ref _Log, _CadDocDialogAttributes);

                    _FilePdmNode.PdmStatusString = "EXISTING";
                    _FilePdmNode.PdmStatus = PdmStatus.EXISTING;
                    // The new version of the aux file is not yet related to any part. The info
                    // tells the client so.
                    _FilePdmNode.PdmInfo = "NOT_RELATED_TO_PART";
                    _FilePdmNode.PdmKey = _FilePdmNode.GetPdmObject().InternalItem.getID();

                    NewVersionHasBeenCreated = true;
                }
            }
        }

        public PdmRelation PartToFilePdmRelation
        {
            get { return _PartToFilePdmRelation; }
            set { _PartToFilePdmRelation = value; }
        }

        /// <summary>
        /// Gets the PwbXmlResponse corresponding to this object.
        /// </summary>
        /// <returns>PwbXmlResponse corresponding to this object.</returns>
        public override XmlElement GetResponseXmlElement()
        {
            // The base reply is extended with the structure relation and the instance data, which
            // only child nodes report.
            XmlElement XmlElementToReturn = base.GetResponseXmlElement();

            if (_StructRelNode != null)
            {
                XmlElementToReturn.AppendChild(_StructRelNode.GetResponseXmlElement());
            }

            //Adding the instance. There is no PDM reflection!
            if (_InstanceInfoNode != null)
            {
                _Log.WriteLine("ChildStrucPsnNodeForSync.GetResponseXmlElement -> _InstanceInfoNode.CatiaInstanceName:'" + _InstanceInfoNode.CatiaInstanceName + "'");
                XmlElementToReturn.AppendChild(_InstanceInfoNode.GetXmlElement());
            }
            return XmlElementToReturn;
        }
    }
}
