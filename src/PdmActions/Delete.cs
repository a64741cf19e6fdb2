/*
 * Deletes the relations and objects listed in a request and reports each outcome to the user and
 * in the response XML. PerformAction sends every "r" element through DeleteRelation and then every
 * "o" element through DeleteObject, and both passes share one UpdatedLeftObjectsList. That list
 * records left objects that got a new revision or generation when a relation was removed.
 * DeleteObject drops the entries of objects it deletes itself. HandleDeleteResults then returns a
 * new generation or a re-expand warning for each left object still listed.
 */
using Aras.IOM;
using System;
using System.Collections.Generic;
using System.Xml;
using PwbServerAddin.Base;
using PwbArasCommon;

namespace PwbServerAddin.PdmActions
{
    internal class Delete : PdmAction
    {
        public Delete(Innovator InnovatorObj,
                      XmlElement RequestFunctionElement,
                      PdmSessionInfo PdmSessionInfoObj,
                      ref XmlElement ResponseFunctionXmlElement,
                      ref TempFileWriter Log)
            : base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref Log)
        {
        }

        public override XmlDocument PerformAction()
        {
            _Log.WriteLine("Delete.PerformAction");

            // Swapping the two DeleteItems calls would keep results for left objects deleted later
            // in the request, because DeleteObject's removal would run before any entry existed.
            UpdatedLeftObjectsList UpdatedLeftObjectsListObj = new UpdatedLeftObjectsList();
            this.DeleteItems("r", ref UpdatedLeftObjectsListObj);
            this.DeleteItems("o", ref UpdatedLeftObjectsListObj);
            this.HandleDeleteResults(ref UpdatedLeftObjectsListObj);

            return (_ResponseXmlDoc);
        } // PerformAction

        private void DeleteItems(string XmlTag, ref UpdatedLeftObjectsList UpdatedLeftObjectsListObj)
        {
            // This guard throws before the loop's try, so an unknown tag propagates out of
            // PerformAction instead of becoming a user message.
            if ((XmlTag != "r") && (XmlTag != "o")) {
                throw new PwbException("Delete.DeleteItems -> invalid XML tag '" + XmlTag + "' !");
            }

            XmlNodeList InputObjOrRelList = _RequestFunctionElement.SelectNodes(XmlTag);
            foreach (XmlNode InputNode in InputObjOrRelList) {
                // Each element gets its own try, so a failure becomes an error message and the
                // loop goes on with the next element.
                try {
                    if (!(InputNode is XmlElement)) {
                        throw new ArgumentException("The node '" + InputNode.OuterXml + "'. is not an XmlElement");
                    }

                    if (XmlTag == "r") {
                        this.DeleteRelation((XmlElement) InputNode, ref UpdatedLeftObjectsListObj);
                    } else {
                        this.DeleteObject((XmlElement)InputNode, ref UpdatedLeftObjectsListObj);
                    }
                } catch (PwbException Exception) {
                    // A PwbException that carries a server error item is reported through that
                    // item; otherwise only its message text is shown.
                    Item ItemObj = Exception.ErrorItem;
                    if (ItemObj != null) {
                        AddErrorMessageToUser(ItemObj);
                    } else {
                        AddMessageToUser(Exception.Message, MessageType.Error);
                    }
                } catch (Exception Exception) {
                    AddMessageToUser(Exception.Message, MessageType.Error);
                }
            } // foreach
        }

        private void HandleDeleteResults(ref UpdatedLeftObjectsList UpdatedLeftObjectsListObj)
        {
            IDictionary<string, LeftObjectInfo> LeftObjectInfos = UpdatedLeftObjectsListObj.LeftObjectInfos;
            ICollection<LeftObjectInfo> LeftObjectInfosCollection = LeftObjectInfos.Values;

            foreach (LeftObjectInfo LeftObjInfoObj in LeftObjectInfosCollection) {
                // Only the first recorded deletion of each left object is used, so several
                // relations removed from the same left object give a single result entry.
                DeletedRelationInfo DeletedRelationInfoObj = LeftObjInfoObj.GetFirstDeletedRelationInfoObj();
                if (DeletedRelationInfoObj != null) {
                    PdmObject ResultPdmObject = DeletedRelationInfoObj.ResultPdmObject;
                    if (ResultPdmObject != null) {
                        // We expect to return the modified object to the user
                        _Log.WriteLine("Delete.DeleteItems -> returning information about updated object to user");
                        PdmRelation DeletedPdmRelation = DeletedRelationInfoObj.DeletedPdmRelation;
                        if (DeletedPdmRelation == null) {
                            _Log.WriteLine("Delete.DeleteItems -> DeletedPdmRelation == null -> can not return new generation of left object !");
                        } else {
                            _ResponseFunctionXmlElement.AppendChild(ResultPdmObject.GetXmlElement());

                            // Superseded relation information is added next to the returned object
                            // only when original object data was recorded for the deletion.
                            if (DeletedRelationInfoObj.OriginalObjectData != null) {
                                this.AddSupersededRelations(DeletedRelationInfoObj.OriginalObjectData, ResultPdmObject);
                            }
                        }
                    } else {
                        // We expect to return a warning about the modified object to the user
                        _Log.WriteLine("Delete.DeleteItems -> returning warning about updated object to user");
                        Item ResultItem = DeletedRelationInfoObj.ResultItem;
                        if (ResultItem == null) {
                            _Log.WriteLine("Delete.DeleteItems -> ResultItem == null -> can not return re-expand/re-load warning to user !");
                        } else {
                            string LeftObjDisplayName = _ArasUtilObj.GetDisplayName(ResultItem, _PdmSessionInfoObj.GetCatiaFileType());
                            AddMessageToUser("A new revision of the item \"" + LeftObjDisplayName +
                                             "\" was created. Please re-expand/re-load the current structure.");
                        }
                    }
                }
            } // foreach     
        }

        private void DeleteRelation(XmlElement RelInputNode, ref UpdatedLeftObjectsList UpdatedLeftObjectsListObj)
        {
            // We need obid, and object type. Make deletion to output.
            RelationInputData RelInputData = new RelationInputData(RelInputNode);
            // The request's class name is mapped to the PDM main class before the lookup, and the
            // request's obid is used as the server id.
            string PdmClass = _PdmNodeUtilObj.GetPdmMainClass(RelInputData.Class);
            string Id = RelInputData.Obid;
            _Log.WriteLine("PwbServer.Delete : Id=[" + Id + "], PdmClass=[" + PdmClass + "]");

            Item RelationItem = _Innovator.getItemById(PdmClass, Id);
            _ArasUtilObj.CheckItem(RelationItem, "Object of type " + PdmClass + " does not exist.");
            // A missing relation throws a PwbException here, which DeleteItems turns into an error
            // message for this element only.
            if (RelationItem == null) {
                throw new PwbException(PdmClass + " object does not exist.");
            }

            PdmRelation PdmRelation = new PdmRelation(_Innovator, _PdmSessionInfoObj, RelationItem,
                                                      true, ref _ResponseXmlDoc, ref _Log);
            // The delete acts on the latest relation, not necessarily on the id that was sent, and
            // that relation's source is the left object compared after the delete.
            PdmRelation LatestRelation = PdmRelation.GetLatestRelation();
            _ArasUtilObj.CheckForNull(LatestRelation);
            PdmObject OldLeftObject = LatestRelation.GetSourcePdmObject();
            if (_PdmSessionInfoObj.IsCreateNewVersionForced() && OldLeftObject.IsVersioningEnabled()) {
                OldLeftObject.Unlock();
                OldLeftObject.Lock();
            }
            Item ItemObj = _PdmNodeUtilObj.DeleteItem(_Innovator, LatestRelation);

            // A failed delete is only a warning and returns before any response tag or left-object
            // entry is added.
            if (ItemObj.isError()) {
                string UserErrorString = this.GetUserErrorString(ItemObj);
                string LatestRelationDisplayName = _ArasUtilObj.GetDisplayName(LatestRelation.InternalItem, _PdmSessionInfoObj.GetCatiaFileType());
                this.AddMessageToUser("The object \"" + LatestRelationDisplayName + "\" could not be deleted. (" + UserErrorString + ")", MessageType.Warning);
                return;
            }

            // The relation was deleted. Is there a new version of the left object ????
            Item OldLeftItem = OldLeftObject.InternalItem;
            // The id and major revision are read from the left item fetched before the delete, so
            // they can be compared with the item the delete returned.
            String LeftObjIdOld = OldLeftItem.getID();
            String MajorRevOld = OldLeftItem.getProperty("major_rev");

            // Three cases follow. Old major_rev "A" and returned "B" records a new revision. The
            // same revision with a different id records a new generation. The same revision and
            // the same id records nothing. String != compares values here.
            if (ItemObj.getProperty("major_rev") != MajorRevOld) {
                // The last argument is null here, unlike the generation branch below, which passes
                // the new left PdmObject.
                DeletedRelationInfo DeletedRelationInfoObj = new DeletedRelationInfo(LatestRelation, RelInputData.LeftObject,
                                                                                     ItemObj, null);
                // Entries are keyed by the left object id from before the delete, which is the key
                // DeleteObject looks up when that object is deleted itself.
                UpdatedLeftObjectsListObj.AddDeletedRelationInfo(LeftObjIdOld, Id, DeletedRelationInfoObj);
                _Log.WriteLine("Delete.DeleteItems -> deleted relation '" + Id +
                               "', left object '" + LeftObjIdOld + "' has a new revision.");
            } else {
                // V1 is read again from the latest relation's source object, while V2 is the id of
                // the item the delete returned.
                String LeftObjIdV1 = LatestRelation.GetSourcePdmObject().InternalItem.getID();
                String LeftObjIdV2 = ItemObj.getID();
                if (LeftObjIdV2 != LeftObjIdV1) {
                    // Version change, new generation
                    PdmObject NewLeftObject = new PdmObject(_Innovator, _PdmSessionInfoObj, ref ItemObj, ref _ResponseXmlDoc, ref _Log);
                    // The new generation is marked as superseding the previous id: V1 "X1"
                    // becoming V2 "X2" gives PwbSupersedes "X1".
                    NewLeftObject.PwbSupersedes = LeftObjIdV1;
                    DeletedRelationInfo DeletedRelationInfoObj = new DeletedRelationInfo(LatestRelation, RelInputData.LeftObject,
                                                                                         ItemObj, NewLeftObject);
                    UpdatedLeftObjectsListObj.AddDeletedRelationInfo(LeftObjIdOld, Id, DeletedRelationInfoObj);
                    _Log.WriteLine("Delete.DeleteItems -> deleted relation '" + Id +
                                   "', left object '" + LeftObjIdOld + "' has the same revision, can be superseded.");
                } else {
                    _Log.WriteLine("Delete.DeleteItems -> deleted relation '" + Id +
                                   "', left object '" + LeftObjIdOld + "'/'" + LeftObjIdV2 +
                                   "' has the same generation, skipping it");
                }
            }

            // The response tag carries the relation id from the request, even though the delete
            // acted on the latest relation.
            AddCustomTagToResponseXml("relationToDelete", Id);
            AddMessageToUser("Deleted relation \"" + LatestRelation.GetPdmClass() + "\"");
        }

        private void DeleteObject(XmlElement ObjInputNode, ref UpdatedLeftObjectsList UpdatedLeftObjectsListObj)
        {
            // We need obid, and object type. Make deletion to output.
            ObjectInputData ObjInputData = new ObjectInputData(ObjInputNode);
            string Id = ObjInputData.Obid;
            string CatiaClass = ObjInputData.Class;
            string PdmClass = _PdmNodeUtilObj.GetPdmMainClass(CatiaClass);

            _Log.WriteLine("PwbServer.Delete : Id=[" + Id + "], PdmClass=[" + PdmClass + "]");

            Item PdmObjectItem = _Innovator.getItemById(PdmClass, Id);

            _ArasUtilObj.CheckItem(PdmObjectItem, "Object of type " + PdmClass + " does not exist.");
            if (PdmObjectItem == null) {
                throw new PwbException(PdmClass + " object does not exist.");
            }

            PdmObject PdmObj = new PdmObject(_Innovator, _PdmSessionInfoObj, ref PdmObjectItem, ref _ResponseXmlDoc, ref _Log);
            List<string> DeletedObjIds;
            List<string> DeletedRelIds;
            List<string> DeletedObjNames;
            // DeleteItem does not throw, and on failure the three lists stay null, so they are
            // read only after the error check below.
            Item ItemObj = this.DeleteItem(PdmObj, out DeletedObjIds, out DeletedRelIds, out DeletedObjNames);

            if (ItemObj.isError()) {
                string UserErrorString = this.GetUserErrorString(ItemObj);
                this.AddMessageToUser("The object \"" + PdmObj.GetIdentifyingName(true) +
                                      "\" could not be deleted. (" + UserErrorString + ")", MessageType.Warning);
                return;
            }

            // Cleanup cache only if deletion was successful
            foreach (string ObjId in DeletedObjIds) {
                AddCustomTagToResponseXml("objectToDelete", ObjId);
            }
            foreach (string RelId in DeletedRelIds) {
                AddCustomTagToResponseXml("relationToDelete", RelId);
            }
            foreach (string ObjName in DeletedObjNames) {
                AddMessageToUser("Deleted PDM object " + ObjName + ".");
            }

            // has the left object been updated as well ?
            IDictionary<string, LeftObjectInfo> LeftObjectInfos = UpdatedLeftObjectsListObj.LeftObjectInfos;
            // Keys are left object ids recorded by DeleteRelation. Removing this one stops
            // HandleDeleteResults from returning a new generation or a warning for an object that
            // was just deleted.
            if (LeftObjectInfos.ContainsKey(Id)) {
                LeftObjectInfos.Remove(Id);
                _Log.WriteLine("Delete.DeleteItems -> deleted object '" + Id +
                               "', which HAS been updated in the previous step.");
            } else {
                _Log.WriteLine("Delete.DeleteItems -> deleted object '" + Id +
                               "', which has NOT been updated in the previous step.");
            }
        }        

        private Item DeleteItem(PdmObject PdmObj,
                                out List<String> DeletedObjIds,
                                out List<String> DeletedRelIds,
                                out List<String> DeletedObjNames)
        {
            // Out parameters must be assigned on every path, and they stay null when Delete
            // throws.
            DeletedObjIds = null;
            DeletedRelIds = null;
            DeletedObjNames = null;

            Item ResultObj;
            try {
                ResultObj = PdmObj.Delete();
                DeletedObjIds = PdmObj.ListOfChangedObjIds;
                DeletedRelIds = PdmObj.ListOfChangedRelIds;
                DeletedObjNames = PdmObj.ListOfChangedObjNames;

                // A non-empty result from the custom method is passed on to the user as a message.
                string CustomMethodRc = PdmObj.CustomMethodInfo;
                if (!string.IsNullOrEmpty(CustomMethodRc)) {
                    AddMessageToUser(CustomMethodRc);
                }
            } catch (PwbException Exception) {
                // Exceptions become error items so the caller handles every failure through
                // isError. A PwbException's own error item is preferred over a new one built from
                // its message.
                Item ItemObj = Exception.ErrorItem;
                if (ItemObj != null) {
                    ResultObj = ItemObj;
                } else {
                    ResultObj = _Innovator.newError(Exception.Message);
                }
            } catch (Exception Exception) {
                ResultObj = _Innovator.newError(Exception.Message);
            }
            return (ResultObj);
        } // DeleteItem
    }
}
