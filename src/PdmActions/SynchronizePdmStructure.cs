/*
 * Synchronizes a CATIA product structure sent in the request XML with the Aras PDM database and
 * builds the XML response for the client. PerformAction checks for a user cancel, processes the
 * main node, then handles either the auxiliary and drawing nodes (BOM part structure) or the child
 * nodes through ChildStrucPsnNodeForSync objects. Those node objects receive this action's
 * created-object and relation lists, the set of referenced CATIA file nodes, the user messages and
 * the transaction status by ref, and fill them as they work. These collections are written to the
 * response only after all PDM changes are done.
 */
using System;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using Aras.IOM;
using PwbServerAddin.Base;
using PwbArasCommon;

namespace PwbServerAddin.PdmActions
{
    /// <summary>
    /// PDM action for one synchronization request; its collections only accumulate and are never
    /// cleared, so one instance serves one request.
    /// </summary>
    class SynchronizePdmStructure : PdmAction
    {
        /// <summary>
        /// Shared by ref with every node object; it starts as WORKING in PerformAction, and the
        /// value left at the end is written to the response.
        /// </summary>
        private TransactionStatus _TransactionStatus;
        /// <summary>
        /// True only when the request's information attribute is exactly "true"; passed to the main
        /// node and to child nodes in the non-BOM path, while auxiliary nodes always get false.
        /// </summary>
        private bool _CreateNewVersions;

        /// <summary>
        /// Filled by the node objects during processing; all entries are appended to the response
        /// in AddNewlyCreatedPdmObjsAndRelsToResponseXml, objects before relations.
        /// </summary>
        private List<PdmObject> _NewlyCreatedPdmObjs = new List<PdmObject>();
        private List<PdmRelation> _NewlyCreatedPdmRels = new List<PdmRelation>();

        /// <summary>
        /// A set rather than a list, so nodes that compare equal are written only once under
        /// refCatiaFileNodesForSync.
        /// </summary>
        private HashSet<RefCatiaFileNodeForSync> _RefCatiaFileNodes = new HashSet<RefCatiaFileNodeForSync>();

        public SynchronizePdmStructure(Innovator InnovatorObj
                                     , XmlElement RequestFunctionElement
                                     , PdmSessionInfo PdmSessionInfoObj
                                     , ref XmlElement ResponseFunctionXmlElement
                                     , ref TempFileWriter Log)
                                      : base(InnovatorObj
                                             , RequestFunctionElement
                                             , PdmSessionInfoObj
                                             , ref ResponseFunctionXmlElement
                                             , ref Log)
        {
            // GetAttribute returns an empty string for a missing attribute, so an absent
            // attribute, like "false" or "TRUE" (the comparison is case-sensitive), leaves
            // new-version creation off.
            string infoAttrValue = this._RequestFunctionElement.GetAttribute("information");

            if (infoAttrValue == "true")
            {
                this._CreateNewVersions = true;
            }
            else
            {
                this._CreateNewVersions = false;
            }
        }

        /// <summary>
        /// Runs the whole synchronization and returns the response document; on cancel the response
        /// is still built and returned early.
        /// </summary>
        public override System.Xml.XmlDocument PerformAction()
        {
            this._Log.WriteLine("SynchronizePdmStructure.PerformAction");

            // Set before the cancel check so the node objects, which receive this field by ref,
            // start from WORKING.
            this._TransactionStatus = TransactionStatus.WORKING;

            // The client answers a dialog by sending dialogFromUser; only pdmInfo equal to
            // TRANSACTION_CANCELLED stops the run, while any other value or a missing element
            // continues.
            XmlElement dialogFromUserElement = this._XmlUtilObj.GetFirstChildXmlElement(this._RequestFunctionElement, "dialogFromUser");

            if (dialogFromUserElement != null)
            {
                string pdmInfo = dialogFromUserElement.GetAttribute("pdmInfo");

                if (pdmInfo == "TRANSACTION_CANCELLED")
                {
                    this._TransactionStatus = TransactionStatus.CANCELLED_BY_USER;
                }
            }

            // On cancel this method changes nothing in PDM: Cleanup writes a warning, the still
            // empty reference node list, the messages and CANCELLED_BY_USER, and no created
            // objects are listed.
            if (this._TransactionStatus == TransactionStatus.CANCELLED_BY_USER)
            {
                this.Cleanup();

                return this._ResponseXmlDoc;
            }

            // The part number labels the log and the first user message and is passed to the main
            // node.
            string partNumber = this._XmlUtilObj.GetFirstXmlNodeValue(this._RequestFunctionElement, "partNumber");

            this._Log.WriteLine("-> PartNumber:'" + partNumber + "'");

            this._UserMessages.Add(new UserMessage("Part Number \"" + partNumber + "\":", MessageType.Information));

            XmlElement mainPsnNodeForSyncElement = this._XmlUtilObj.GetFirstChildXmlElement(
                                                            this._RequestFunctionElement, "mainPsnNodeForSync");

            // The main node gets the shared collections and the status by ref, so what it creates
            // and the status it records show up in this method without being returned.
            MainStrucPsnNodeForSync mainPsnNodeObj = new MainStrucPsnNodeForSync(
                                                            this._Innovator
                                                            , this.GetSessionInfo()
                                                            , mainPsnNodeForSyncElement
                                                            , partNumber
                                                            , ref this._ResponseFunctionXmlElement
                                                            , ref this._NewlyCreatedPdmObjs
                                                            , ref this._NewlyCreatedPdmRels
                                                            , ref this._RefCatiaFileNodes
                                                            , ref this._UserMessages
                                                            , ref this._TransactionStatus
                                                            , ref this._Log);

            // Must run before the child steps, which read its PartDialogAttributes,
            // NewVersionHasBeenCreated, PartPdmNode and FilePdmNode.
            mainPsnNodeObj.Process(this._CreateNewVersions);

            // These tag names serve twice: to read the node lists from the request and to name the
            // matching lists in the response.
            string auxPsnNodeListTagName = "auxPsnNodesForSync";
            string auxPsnNodeTagName = "auxPsnNodeForSync";

            List<ChildStrucPsnNodeForSync> auxChildNodes = new List<ChildStrucPsnNodeForSync>();

            List<ChildStrucPsnNodeForSync> auxDrwChildNodes = new List<ChildStrucPsnNodeForSync>();

            List<ChildStrucPsnNodeForSync> childNodes = new List<ChildStrucPsnNodeForSync>();

            string auxDrwNodeListTagName = "auxDrwNodesForSync";
            string auxDrwNodeTagName = "auxDrwNodeForSync";

            // With a BOM part structure, auxiliary and drawing documents are linked to the part by
            // part-to-document relations; otherwise the listed nodes become child structure
            // relations under the main document.
            if (this.GetSessionInfo().UseBomPartStructure())
            {
                auxChildNodes = this.ProcessAuxiliaryCadDocuments(mainPsnNodeObj, auxPsnNodeListTagName, auxPsnNodeTagName);
                auxDrwChildNodes = this.ProcessAuxiliaryCadDocuments(mainPsnNodeObj, auxDrwNodeListTagName, auxDrwNodeTagName);
            }
            else
            {
                childNodes = this.ProcessChildCadDocuments(mainPsnNodeObj, auxPsnNodeListTagName, auxPsnNodeTagName);
            }

            // The final status is read from the main node; WORKING left at this point is reported
            // as SUCCEEDED, while FAILED and other values pass through unchanged.
            this._TransactionStatus = mainPsnNodeObj.Status;

            if (this._TransactionStatus == TransactionStatus.WORKING)
            {
                this._TransactionStatus = TransactionStatus.SUCCEEDED;
            }

            // Written before the node responses, so the client receives the new objects and
            // relations ahead of the node elements.
            this.AddNewlyCreatedPdmObjsAndRelsToResponseXml();

            PdmNodeForSync partPdmNode = mainPsnNodeObj.PartPdmNode;
            PdmNodeForSync filePdmNode = mainPsnNodeObj.FilePdmNode;

            // An existing part that just got a new CAD file is not among the created objects, so
            // its element is added here; both nodes are null-checked first.
            if (partPdmNode != null && filePdmNode != null)
            {
                if (partPdmNode.PdmStatus == PdmStatus.EXISTING && filePdmNode.PdmStatus == PdmStatus.NEW_IN_TRANSACTION)
                {
                    PdmObject partPdmObj = partPdmNode.GetPdmObject();
                    XmlElement partXmlElement = partPdmObj.GetXmlElement();
                    this._ResponseFunctionXmlElement.AppendChild(partXmlElement);
                }
            }

            // The main node's element follows the created objects and the optional part element.
            XmlElement mainPsnResponseElement = mainPsnNodeObj.GetResponseXmlElement();
            this._ResponseFunctionXmlElement.AppendChild(mainPsnResponseElement);

            // Both branches write an auxPsnNodesForSync list, even when it is empty; only the BOM
            // path also writes auxDrwNodesForSync.
            if (this.GetSessionInfo().UseBomPartStructure())
            {
                XmlElement auxPdmObjectsForSyncElement = this._ResponseXmlDoc.CreateElement(auxPsnNodeListTagName);
                this._ResponseFunctionXmlElement.AppendChild(auxPdmObjectsForSyncElement);

                foreach (ChildStrucPsnNodeForSync childNode in auxChildNodes)
                {
                    XmlElement childElem = childNode.GetResponseXmlElement();
                    auxPdmObjectsForSyncElement.AppendChild(childElem);
                }

                XmlElement auxDrwNodesForSyncElement = this._ResponseXmlDoc.CreateElement(auxDrwNodeListTagName);
                this._ResponseFunctionXmlElement.AppendChild(auxDrwNodesForSyncElement);

                foreach (ChildStrucPsnNodeForSync drwChildNode in auxDrwChildNodes)
                {
                    XmlElement childElem = drwChildNode.GetResponseXmlElement();
                    auxDrwNodesForSyncElement.AppendChild(childElem);
                }
            }
            else
            {
                XmlElement auxPdmObjectsForSyncElement = this._ResponseXmlDoc.CreateElement(auxPsnNodeListTagName);
                this._ResponseFunctionXmlElement.AppendChild(auxPdmObjectsForSyncElement);

                foreach (ChildStrucPsnNodeForSync childNode in childNodes)
                {
                    XmlElement childElem = childNode.GetResponseXmlElement();
                    auxPdmObjectsForSyncElement.AppendChild(childElem);
                }
            }

            // Appends the reference nodes, messages and transaction status last, after all node
            // elements.
            this.WriteResponseXml();

            return this._ResponseXmlDoc;
        }

        /// <summary>
        /// Handles the child nodes in request order, creating, replacing or deleting structure
        /// relations under the main document, and returns the nodes not deleted in CATIA, except
        /// duplicates that lack a file node.
        /// </summary>
        private List<ChildStrucPsnNodeForSync> ProcessChildCadDocuments(MainStrucPsnNodeForSync MainPsnNodeObj, string AuxNodeListXmlTagName, string SingleAuxNodeXmlTagName)
        {
            XmlElement auxPsnNodesForSyncElement = this._XmlUtilObj.GetFirstChildXmlElement(this._RequestFunctionElement, AuxNodeListXmlTagName);
            //Elements of type auxPsnNodeForSync
            List<XmlElement> auxPsnNodesForSyncElements = this._XmlUtilObj.GetChildXmlElements(auxPsnNodesForSyncElement, SingleAuxNodeXmlTagName);

            // Decides how existing and deleted children are handled: after a new main version,
            // relations are recreated and deleted children are only reported to the client instead
            // of deleted here.
            bool newVersionHasBeenCreatedForMainPartCatiaDocument = MainPsnNodeObj.NewVersionHasBeenCreated;

            if (!newVersionHasBeenCreatedForMainPartCatiaDocument)
            {
                this.UpdateAsStoredRelations();
            }

            List<ChildStrucPsnNodeForSync> processedChildNodes = new List<ChildStrucPsnNodeForSync>();

            List<ChildStrucPsnNodeForSync> unprocessedChildNodes = new List<ChildStrucPsnNodeForSync>();

            // All nodes are built first so the second loop can spot repeated files in request
            // order.
            foreach (XmlElement childElement in auxPsnNodesForSyncElements)
            {
                ChildStrucPsnNodeForSync childNode = new ChildStrucPsnNodeForSync(this._Innovator
                                                                                  , this.GetSessionInfo()
                                                                                  , childElement
                                                                                  , SingleAuxNodeXmlTagName
                                                                                  , ref this._ResponseFunctionXmlElement
                                                                                  , ref this._NewlyCreatedPdmObjs
                                                                                  , ref this._NewlyCreatedPdmRels
                                                                                  , ref this._RefCatiaFileNodes
                                                                                  , ref this._UserMessages
                                                                                  , ref this._TransactionStatus
                                                                                  , ref this._Log);

                unprocessedChildNodes.Add(childNode);
            }

            // Maps a CATIA file name to the first processed node for it, so each file is processed
            // once; with two instances of the same part file, the first runs Process and the
            // second copies its file node state.
            Dictionary<string, ChildStrucPsnNodeForSync> processedChildFileNodesByCatiaFileNameDict = new Dictionary<string, ChildStrucPsnNodeForSync>();

            foreach (ChildStrucPsnNodeForSync chNode in unprocessedChildNodes)
            {
                string catiaFileName = chNode.PsnNode.CatiaFileName;

                if (!processedChildFileNodesByCatiaFileNameDict.ContainsKey(catiaFileName))
                {
                    // A first occurrence deleted in CATIA is not stored, so a later occurrence of
                    // the same file name is then processed as if it were the first.
                    if (!chNode.HasBeenDeletedInCatia())
                    {
                        chNode.Process(MainPsnNodeObj.PartDialogAttributes, this._CreateNewVersions);

                        processedChildFileNodesByCatiaFileNameDict.Add(catiaFileName, chNode);
                    }
                }
                else
                {
                    ChildStrucPsnNodeForSync alreadyProcessedChildNode = processedChildFileNodesByCatiaFileNameDict[catiaFileName];

                    // Duplicates without a file node on either side are skipped entirely: not
                    // copied, not related, not deleted and not returned.
                    if (chNode.FilePdmNode == null)
                    {
                        this._Log.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments -> CATIA part number '" + catiaFileName + "' -> ChildNode.FilePdmNode == null -> continuing !");

                        continue;
                    }

                    if (alreadyProcessedChildNode.FilePdmNode == null)
                    {
                        this._Log.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments -> CATIA part number '" + catiaFileName + "' -> AlreadyProcessedChildNode.FilePdmNode == null -> continuing !");

                        continue;
                    }

                    // Copies status, info, PDM object and key from the processed node, so both
                    // instances point to the same PDM file object and the relation steps below see
                    // the same state.
                    chNode.FilePdmNode.PdmStatus = alreadyProcessedChildNode.FilePdmNode.PdmStatus;
                    chNode.FilePdmNode.PdmInfo = alreadyProcessedChildNode.FilePdmNode.PdmInfo;

                    PdmObject pdmObj = alreadyProcessedChildNode.FilePdmNode.GetPdmObject();
                    chNode.FilePdmNode.ReplacePdmObject(ref pdmObj);
                    chNode.FilePdmNode.PdmKey = alreadyProcessedChildNode.FilePdmNode.PdmKey;
                }

                // For deleted instances: after a new main version the relation id is only sent to
                // the client as relationToDelete; otherwise the relation is deleted at once and
                // its removal at the client is requested.
                if (chNode.HasBeenDeletedInCatia())
                {
                    if (newVersionHasBeenCreatedForMainPartCatiaDocument)
                    {
                        Item instanceItem = chNode.StructRelNode.GetPdmObject().InternalItem;

                        this.AddCustomTagToResponseXml("relationToDelete", instanceItem.getID());
                    }
                    else
                    {
                        DeleteInstanceRelation(chNode);
                    }
                }
                else
                {
                    // By status: NOT_IN_PDM and TO_BE_MOVED always get a new relation; EXISTING
                    // gets a new one after a new main version, or a replacing one when only the
                    // child has a new version; other statuses leave relations as they are.
                    if (chNode.StructRelNode.PdmStatus == PdmStatus.NOT_IN_PDM || chNode.StructRelNode.PdmStatus == PdmStatus.TO_BE_MOVED)
                    {
                        this.CreateChildStrucRelation(MainPsnNodeObj, chNode);
                    }
                    else if (chNode.StructRelNode.PdmStatus == PdmStatus.EXISTING)
                    {
                        if (newVersionHasBeenCreatedForMainPartCatiaDocument)
                        {
                            this.CreateChildStrucRelation(MainPsnNodeObj, chNode);
                        }
                        else
                        {
                            if (chNode.NewVersionHasBeenCreated)
                            {
                                this.CreateChildStrucRelation(MainPsnNodeObj, chNode, true);
                            }
                        }
                    }

                    // Every non-deleted node that reaches this point is returned, whichever branch
                    // ran, so its response element is written.
                    processedChildNodes.Add(chNode);
                }
            }
            return processedChildNodes;
        }

        private void UpdateAsStoredRelations()
        {
        }

        /// <summary>
        /// Deletes the relation of a deleted CATIA instance and also asks the client to remove it.
        /// </summary>
        private void DeleteInstanceRelation(ChildStrucPsnNodeForSync ChildNode)
        {
            this.DeleteInstanceRelation(ChildNode, true);
        }

        /// <summary>
        /// Warns and returns when the relation item is missing instead of throwing, so the
        /// remaining children are still processed.
        /// </summary>
        private void DeleteInstanceRelation(ChildStrucPsnNodeForSync ChildNode, bool RemoveFromClient)
        {
            Item instanceItem = ChildNode.StructRelNode.GetPdmObject().InternalItem;

            if (instanceItem == null)
            {
                this.AddMessageToUser(ChildNode.StructRelNode.PdmClass + " object does not exist. Delete not possible.",
                                      MessageType.Warning);
                return;
            }

            base.DeleteInstanceRelation(instanceItem, RemoveFromClient);
        }

        /// <summary>
        /// Plain creation, without replacing a relation to an old version.
        /// </summary>
        private void CreateChildStrucRelation(MainStrucPsnNodeForSync MainPsnNodeObj, ChildStrucPsnNodeForSync ChildNode)
        {
            this.CreateChildStrucRelation(MainPsnNodeObj, ChildNode, false);
        }

        /// <summary>
        /// Builds the CATIA attribute set for one instance and creates a structure relation from
        /// the main node to the child's file node, optionally removing the relation to the child's
        /// previous version first.
        /// </summary>
        private void CreateChildStrucRelation(MainStrucPsnNodeForSync MainPsnNodeObj, ChildStrucPsnNodeForSync ChildNode, bool RemoveOldRelation)
        {
            IDictionary<string, string> catiaAttributes = new Dictionary<string, string>();

            // Checked first, since the matrix, instance name and description all come from this
            // node.
            if (ChildNode.InstanceInfoNode == null)
            {
                throw new PwbException("SynchronizePdmStructure.PerformAction -> ChildNode.InstanceInfoNode == null !");
            }

            InstanceInfoNodeForSync instanceInfoNode = ChildNode.InstanceInfoNode;

            // The attribute names come from the session configuration; Dictionary.Add throws if
            // two of them are configured with the same name.
            catiaAttributes.Add(this.GetSessionInfo().GetCatiaDocStructTrafoAttr(), instanceInfoNode.CatiaMatrix.WriteToString());

            catiaAttributes.Add(this.GetSessionInfo().GetCatiaDocStructInstanceNameAttr(), instanceInfoNode.CatiaInstanceName);
            catiaAttributes.Add(this.GetSessionInfo().GetCatiaDocStructInstanceDescAttr(), instanceInfoNode.CatiaInstanceDescription);

            string pdmRelClass = null;

            if (ChildNode.StructRelNode != null)
            {
                pdmRelClass = ChildNode.StructRelNode.PdmClass;
            }

            string childStrucRelClass = null;

            // With no class on the struct relation node, the configured structure class is used;
            // otherwise the node's class is mapped to its main class.
            if (string.IsNullOrEmpty(pdmRelClass))
            {
                //relation between part and CATIA doc or child part, child part structure
                childStrucRelClass = this.GetSessionInfo().GetCatiaDocStructMainClass();
            }
            else
            {
                //main part, child part structure
                childStrucRelClass = this._PdmNodeUtilObj.GetPdmMainClass(pdmRelClass);
            }

            string oldVersionId = "";

            // The old link is removed only when a replacement was asked for and the child really
            // has a new version. In all other cases oldVersionId stays empty.
            if (RemoveOldRelation && ChildNode.NewVersionHasBeenCreated)
            {
                oldVersionId = ChildNode.OldVersionId;

                // Finds the old relation by the main document key, the old version id, the
                // relation class and the instance name, and passes it through CheckItem before its
                // id is used.
                Item oldCadStrucRelItem = this._ArasUtilObj.GetRelations(this._Innovator, MainPsnNodeObj.FilePdmNode.PdmKey, oldVersionId, childStrucRelClass
                                                                         , this.GetSessionInfo().GetCatiaDocStructInstanceNameAttr(), instanceInfoNode.CatiaInstanceName);

                this._ArasUtilObj.CheckItem(oldCadStrucRelItem);

                this._Log.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation -> OldCadStrucRelItem:'" + oldCadStrucRelItem.getID() + "'");

                // Deleted with RemoveFromClient false, unlike the instances deleted in CATIA.
                base.DeleteInstanceRelation(oldCadStrucRelItem, false);
            }

            // A null result counts as failure and only adds an error message; the transaction
            // status is not changed here.
            PdmRelation childStrucRelationObj = MainPsnNodeObj.CreateRelationToChildNode(childStrucRelClass, ChildNode.FilePdmNode, catiaAttributes);

            if (childStrucRelationObj != null)
            {
                // Points the child node at the new relation: status NEW_IN_TRANSACTION, the
                // relation's class and the new item id.
                if (ChildNode.StructRelNode != null)
                {
                    ChildNode.StructRelNode.PdmStatus = PdmStatus.NEW_IN_TRANSACTION;
                    ChildNode.StructRelNode.PdmClass = childStrucRelationObj.GetPdmClass();
                    ChildNode.StructRelNode.PdmKey = childStrucRelationObj.InternalItem.getID();
                }

                if (ChildNode.FilePdmNode != null)
                {
                    ChildNode.FilePdmNode.PdmInfo = "-";
                }

                // Marks the new relation as superseding the old version only when an old relation
                // was removed above.
                if (oldVersionId != "")
                {
                    childStrucRelationObj.PwbSupersedes = oldVersionId;
                }
            }
            else
            {
                this._UserMessages.Add(new UserMessage("Could not create relation with instance name '" + instanceInfoNode.CatiaInstanceName + "'",
                                                       MessageType.Error));
            }                                                       
        }

        private void MoveChildStrucRelation(MainStrucPsnNodeForSync MainPsnNodeObj, ChildStrucPsnNodeForSync ChildNode)
        {
        }

        /// <summary>
        /// Handles auxiliary or drawing documents of a BOM structure: deleted ones lose their
        /// part-to-document relation, the others are processed and linked to the main part when
        /// needed; returns the nodes that stay linked.
        /// </summary>
        private List<ChildStrucPsnNodeForSync> ProcessAuxiliaryCadDocuments(MainStrucPsnNodeForSync MainPsnNodeObj, string AuxNodeListXmlTagName, string SingleAuxNodeXmlTagName)
        {
            PdmTreeUtil pdmTreeUtilObj = new PdmTreeUtil();

            XmlElement auxNodesForSyncElement = this._XmlUtilObj.GetFirstChildXmlElement(this._RequestFunctionElement,
                                                                                         AuxNodeListXmlTagName);

            // For a BOM main node the part must already be in PDM, since the part-to-document
            // relations below start from the main node.
            if (MainPsnNodeObj.IsBOM())
            {
                PdmNodeForSync partPdmNodeForSync = MainPsnNodeObj.PartPdmNode;

                if (partPdmNodeForSync.PdmStatus == PdmStatus.NOT_IN_PDM)
                {
                    throw new ApplicationException("SynchronizePdmStructure.PerformAction -> PartPdmNodeForSync.PdmStatus == PdmStatus.NOT_IN_PDM !");
                }
            }

            string relationToCatiaFileClass = this.GetSessionInfo().GetPartToCadDocRelation();

            //elements of type auxPsnNodeForSync
            List<XmlElement> auxPsnNodesElements = this._XmlUtilObj.GetChildXmlElements(auxNodesForSyncElement,
                                                                                        SingleAuxNodeXmlTagName);

            List<ChildStrucPsnNodeForSync> processedChildNodes = new List<ChildStrucPsnNodeForSync>();

            foreach (XmlElement childElement in auxPsnNodesElements)
            {
                ChildStrucPsnNodeForSync childNode = new ChildStrucPsnNodeForSync(this._Innovator
                                                                                  , this.GetSessionInfo()
                                                                                  , childElement
                                                                                  , SingleAuxNodeXmlTagName
                                                                                  , ref this._ResponseFunctionXmlElement
                                                                                  , ref this._NewlyCreatedPdmObjs
                                                                                  , ref this._NewlyCreatedPdmRels
                                                                                  , ref this._RefCatiaFileNodes
                                                                                  , ref this._UserMessages
                                                                                  , ref this._TransactionStatus
                                                                                  , ref this._Log);

                // A deleted document is loaded from PDM by its file node's main class and key;
                // CheckItem reports a missing item with the given text.
                if (childNode.HasBeenDeletedInCatia())
                {
                    PdmNodeForSync filePdmNode = childNode.FilePdmNode;

                    string filePdmClass = this._PdmNodeUtilObj.GetPdmMainClass(filePdmNode.PdmClass);

                    Item pdmItem = this._Innovator.getItemById(filePdmClass, filePdmNode.PdmKey);

                    this._ArasUtilObj.CheckItem(pdmItem, "Object of type " + filePdmClass + " does not exist.");

                    PdmObject pdmObj = new PdmObject(this._Innovator
                                                     , this.GetSessionInfo()
                                                     , ref pdmItem
                                                     , ref this._ResponseXmlDoc
                                                     , ref this._Log);

                    bool leftToRight = false;

                    // Expands one level over the part-to-document relation class from the document
                    // object, with leftToRight false; exactly one relation is expected, other
                    // counts make the whole action throw, and a null result does nothing.
                    ICollection<PdmRelation> relationsToChildNodes = pdmTreeUtilObj.ExpandSingleLevel(this._Innovator
                                                                                                        , this.GetSessionInfo()
                                                                                                        , this._ResponseXmlDoc
                                                                                                        , this._Log
                                                                                                        , pdmObj
                                                                                                        , relationToCatiaFileClass
                                                                                                        , leftToRight);

                    if (relationsToChildNodes != null)
                    {
                        int relCount = relationsToChildNodes.Count;

                        if (relCount != 1)
                        {
                            throw new PwbException("SynchronizePdmStructure.PerformAction -> ExpandedRelationsCount == " + relCount + " != 1 !");
                        }

                        foreach (PdmRelation relation in relationsToChildNodes)
                        {
                            // A PwbException for one relation is reported to the user and does not
                            // stop the loop; other exceptions propagate.
                            try
                            {
                                relation.Delete();
                                string sourceName = this._ArasUtilObj.GetDisplayName(relation.GetSourcePdmObject().InternalItem, this.GetSessionInfo().GetCatiaFileType());

                                string targetName = this._ArasUtilObj.GetDisplayName(relation.GetTargetPdmObject().InternalItem, this.GetSessionInfo().GetCatiaFileType());

                                this.AddMessageToUser("Removed relation type: '" + relation.InternalItem.getType() + "' between objects '" + sourceName + "' and '" + targetName + "'");

                                // The relation id is also added to the response so the client
                                // removes the relation too.
                                SyncPdmUtil syncPdmUtilObj = new SyncPdmUtil();
                                syncPdmUtilObj.AddRelationToRemoveAtClient(relation.InternalItem.getID(), ref this._ResponseFunctionXmlElement);
                            }
                            catch (PwbException pwbEx)
                            {
                                this.AddErrorMessageToUser(pwbEx);
                            }
                        }
                    }
                }
                else
                {
                    // Always called with false, so the request's new-version setting is not passed
                    // on to auxiliary documents.
                    childNode.Process(MainPsnNodeObj.PartDialogAttributes, false);

                    PdmNodeForSync childFilePdmNode = childNode.FilePdmNode;

                    bool childFilePdmNodeIsNew = childFilePdmNode.PdmStatus == PdmStatus.NEW_IN_TRANSACTION;

                    // A relation is needed for a file new in this transaction or an existing file
                    // flagged NOT_RELATED_TO_PART; files already linked keep their relation.
                    bool existingAndNotAttachedToMainPart = childFilePdmNode.PdmStatus == PdmStatus.EXISTING
                                                            && childFilePdmNode.PdmInfo == "NOT_RELATED_TO_PART";

                    bool relationNotCreated = false;

                    if (childFilePdmNodeIsNew || existingAndNotAttachedToMainPart)
                    {
                        PdmRelation asStoredRelation = MainPsnNodeObj.CreateRelationToChildNode(relationToCatiaFileClass, childFilePdmNode, null);

                        if (asStoredRelation != null)
                        {
                            childNode.PartToFilePdmRelation = asStoredRelation;
                        }
                        else
                        {
                            // When the relation fails, the document is undone: the file object is
                            // deleted, the user is told, and the node is left out of the result so
                            // no response element is written for it.
                            relationNotCreated = true;                            
                        }
                    }

                    if (!relationNotCreated)
                    {
                        processedChildNodes.Add(childNode);
                    }
                    else
                    {
                        PdmObject childFilePdmObj = childFilePdmNode.GetPdmObject();

                        // The message text is built before Delete so it still holds the class and
                        // identifying name.
                        string name = "Deleted '" + childFilePdmObj.GetPdmClass() + "' with name '" + childFilePdmObj.GetIdentifyingName() + "'";

                        childFilePdmObj.Delete();

                        this._UserMessages.Add(new UserMessage(name, MessageType.Information));
                    }
                }
            }

            return processedChildNodes;
        }

        /// <summary>
        /// Used only on cancel; the status written is the CANCELLED_BY_USER that PerformAction set.
        /// </summary>
        private void Cleanup()
        {
            this.AddMessageToUser("The user has cancelled the transaction!", MessageType.Warning);
            this.WriteResponseXml();
        }

        /// <summary>
        /// The call order fixes the layout of the response tail: reference nodes, then messages,
        /// then status.
        /// </summary>
        private void WriteResponseXml()
        {
            this.AddNewlyCreatedRefCatFileNodesToResponseXml();
            this.AddUserMessagesToResponseXml();
            this.AddTransactionStatusToResponseXml();
        }

        /// <summary>
        /// Each new object adds a reload hint when a new revision was created, since the user must
        /// re-expand the structure to see it.
        /// </summary>
        private void AddNewlyCreatedPdmObjsAndRelsToResponseXml()
        {
            foreach (PdmObject pdmObj in this._NewlyCreatedPdmObjs)
            {
                if (pdmObj.IsNewRevisionCreated())
                {
                    string name = this._ArasUtilObj.GetDisplayName(pdmObj.InternalItem, this.GetSessionInfo().GetCatiaFileType());
                    
                    this.AddMessageToUser("A new revision of the item \"" + name + "\" was created. Please re-expand/re-load the current structure.");
                }
                
                this._ResponseFunctionXmlElement.AppendChild(pdmObj.GetXmlElement());
            }

            foreach (PdmRelation pdmRel in this._NewlyCreatedPdmRels)
            {
                this._ResponseFunctionXmlElement.AppendChild(pdmRel.GetXmlElement());
            }
        }

        private void AddNewlyCreatedRefCatFileNodesToResponseXml()
        {
            // The list element is written even when the set is empty.
            XmlElement refCatiaFileNodesToSyncElement = this._ResponseXmlDoc.CreateElement("refCatiaFileNodesForSync");
            this._ResponseFunctionXmlElement.AppendChild(refCatiaFileNodesToSyncElement);

            foreach (RefCatiaFileNodeForSync refFileNode in this._RefCatiaFileNodes)
            {
                XmlElement refFileNodeForSyncElement = refFileNode.GetResponseXmlElement();
                refCatiaFileNodesToSyncElement.AppendChild(refFileNodeForSyncElement);
            }
        }

        private void AddTransactionStatusToResponseXml()
        {
            // Any status value without a case below is written as INVALID.
            string txnStatus = "INVALID";

            switch (this._TransactionStatus)
            {
                case TransactionStatus.SUCCEEDED:
                    txnStatus = "SUCCEEDED";
                    break;
                case TransactionStatus.FAILED:
                    txnStatus = "FAILED";
                    break;
                case TransactionStatus.FAILED_SESSIONTIMEOUT:
                    txnStatus = "FAILED_SESSIONTIMEOUT";
                    break;
                case TransactionStatus.WORKING:
                    txnStatus = "WORKING";
                    break;
                case TransactionStatus.CANCELLED_BY_USER:
                    txnStatus = "CANCELLED_BY_USER";
                    break;
                default:
                    break;
            }

            XmlElement txnStatusElement = this._ResponseXmlDoc.CreateElement("transactionStatus");
            XmlText txnStatusText = this._ResponseXmlDoc.CreateTextNode(txnStatus);
            txnStatusElement.AppendChild(txnStatusText);
            this._ResponseFunctionXmlElement.AppendChild(txnStatusElement);
        }
    }
}
