/*
 * Applies dialog attribute changes from a request to one stored object or one relation and returns
 * the updated node. PerformAction takes the first "o" child, or the first "r" child only when
 * there is no "o", and hands it to UpdateObject or UpdateRelation. UpdateObject also handles a
 * change of the standard part attribute: it finds the part's CAD document before and after the
 * update, and when the two differ it marks the new one as superseding the old one and adds it to
 * the response. On both paths an error item becomes a user message and nothing is appended.
 */
using Aras.IOM;
using PwbArasCommon;
using PwbServerAddin.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace PwbServerAddin.PdmActions
{
    class UpdateItem : PdmAction
    {
        public UpdateItem(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref XmlElement ResponseFunctionXmlElement, ref TempFileWriter Log)
            : base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref Log)
        {
        }
        public override System.Xml.XmlDocument PerformAction()
        {
            _Log.WriteLine("UpdateItem.PerformAction");
            bool ObjectUpdate = true;
            XmlNode InputNode = _RequestFunctionElement.SelectSingleNode("o");
            if (InputNode == null)
            {
                ObjectUpdate = false;
                InputNode = _RequestFunctionElement.SelectSingleNode("r");
            }
            // With neither "o" nor "r" the node is null and the message shows an empty string;
            // only the first matching element is ever handled.
            if (!(InputNode is XmlElement))
            {
                throw new ArgumentException("The XmlNode '" + (InputNode == null ? "" : InputNode.OuterXml) + "' is not an XmlElement.");
            }

            if (ObjectUpdate)
            {
                UpdateObject((XmlElement)InputNode);
            }
            else
            {
                UpdateRelation((XmlElement)InputNode);
            }
            return _ResponseXmlDoc;
        }
        /// <summary>
        /// Relations skip the standard part and version handling done for objects; their dialog
        /// attributes go straight through PdmRelation.UpdateAttributes.
        /// </summary>
        protected void UpdateRelation(XmlElement InputRelationNode)
        {
            RelationInputData RelationData = new RelationInputData(InputRelationNode);
            string MainClass = _PdmNodeUtilObj.GetPdmMainClass(RelationData.Class);

            Item RelationIt = _Innovator.getItemById(MainClass, RelationData.Obid);
            _ArasUtilObj.CheckItem(RelationIt, "Object of type " + MainClass + " does not exist.");

            PdmRelation RelationWorker = new PdmRelation(_Innovator, _PdmSessionInfoObj, RelationIt, true, ref _ResponseXmlDoc, ref _Log);
            Item UpdatedItem;
            List<string> ChangedProperties;
            // UpdatedItem, not the returned node, tells whether the update worked, so it is
            // checked before the node is used.
            PdmNode UpdatedObject = RelationWorker.UpdateAttributes(RelationData.DialogAttributes, out UpdatedItem, out ChangedProperties);

            if (UpdatedItem.isError())
            {
                AddErrorMessageToUser(UpdatedItem);
                return;
            }
            _ResponseFunctionXmlElement.AppendChild(UpdatedObject.GetXmlElement());
        }
        protected void UpdateObject(XmlElement InputObjectNode)
        {
            ObjectInputData ObjectData = new ObjectInputData(InputObjectNode);
            string MainClass = _PdmNodeUtilObj.GetPdmMainClass(ObjectData.Class);

            Item ObjectIt = _Innovator.getItemById(MainClass, ObjectData.Obid);
            _ArasUtilObj.CheckItem(ObjectIt, "Object of type " + MainClass + " does not exist.");

            PdmObject ObjectWorker = new PdmObject(_Innovator, _PdmSessionInfoObj, ref ObjectIt, ref _ResponseXmlDoc, ref _Log);

            PdmObject OldStdPartCadDocPdmObj = null;
            // A null result means the class has no standard part attribute, and all supersede
            // handling below is skipped.
            string StdPartProperty = _PdmSessionInfoObj.GetStdPartAttr(MainClass);
            // The old CAD document must be found here, before UpdateAttributes, because afterwards
            // the same search finds the new one.
            if (StdPartProperty != null && ObjectData.DialogAttributes.ContainsKey(StdPartProperty))
            {
                // the user tries to change a Standard Part !!!
                // I will return both - the WHERE USED of the new standard part and the original CAD doc object
                // the returned objects can then be compared (id's of CAD docs) and the superseded relation will be created

                // get original CAD doc
                PdmTree SearchPartToCadDocTree = new PdmTree(_Innovator, _PdmSessionInfoObj, ObjectWorker, ref _ResponseXmlDoc, ref _Log);
                PdmTreeUtil Util = new PdmTreeUtil();
                ICollection<PdmRelation> PartToCadDocRelations = Util.GetCadDocExpandTargets(SearchPartToCadDocTree, _PdmSessionInfoObj);
                // Only the first relation's target is kept; a second one is logged and the rest
                // are ignored.
                bool AlreadyFound = false;
                foreach (PdmRelation Rel in PartToCadDocRelations)
                {
                    if (AlreadyFound)
                    {
                        _Log.WriteLine("UpdateItem.UpdateObject -> original std part CAD doc: found more than one PartToCadDoc relation !");
                        break;
                    }
                    AlreadyFound = true;
                    OldStdPartCadDocPdmObj = Rel.GetTargetPdmObject();
                }
            }

            // The unlock and relock happen only when the session forces new versions and the item
            // is versioned.
            if (_PdmSessionInfoObj.IsCreateNewVersionForced() && ObjectWorker.IsVersioningEnabled())
            {
                ObjectWorker.Unlock();
                ObjectWorker.Lock();
            }

            Item UpdatedItem;
            List<string> ChangedProperties;
            // Versioned items are updated with Versioning.Ignore, all others with
            // Versioning.False.
            PdmObject UpdatedObject = ObjectWorker.UpdateAttributes(ObjectData.DialogAttributes, out UpdatedItem, out ChangedProperties, ObjectWorker.IsVersioningEnabled() ? ArasUtil.Versioning.Ignore : ArasUtil.Versioning.False);

            if (UpdatedItem.isError())
            {
                AddErrorMessageToUser(UpdatedItem);
                return;
            }

            // This test uses ChangedProperties from UpdateAttributes rather than the request keys
            // tested before the update.
            if (StdPartProperty != null && ChangedProperties.Contains(StdPartProperty))
            {
                // the user has changed a standard part !
                if (OldStdPartCadDocPdmObj != null)
                {
                    string OldCadDocObjId = OldStdPartCadDocPdmObj.InternalItem.getID();

                    // get new standard part CAD doc
                    PdmObject NewStdPartCadDocPdmObj = null;
                    // Same search as before the update, now run after it so it yields the standard
                    // part's current CAD document.
                    PdmTree SearchPartToCadDocTree = new PdmTree(_Innovator, _PdmSessionInfoObj, ObjectWorker, ref _ResponseXmlDoc, ref _Log);
                    PdmTreeUtil Util = new PdmTreeUtil();
                    ICollection<PdmRelation> PartToCadDocRelations = Util.GetCadDocExpandTargets(SearchPartToCadDocTree, _PdmSessionInfoObj);
                    bool AlreadyFound = false;
                    foreach (PdmRelation Rel in PartToCadDocRelations)
                    {
                        if (AlreadyFound)
                        {
                            _Log.WriteLine("UpdateItem.UpdateObject -> new std part CAD doc: found more than one PartToCadDoc relation !");
                            break;
                        }
                        AlreadyFound = true;
                        NewStdPartCadDocPdmObj = Rel.GetTargetPdmObject();
                    } 
                    
                    if (NewStdPartCadDocPdmObj != null)
                    {
                        string NewCadDocObjId = NewStdPartCadDocPdmObj.InternalItem.getID();

                        _Log.WriteLine ("UpdateItem.UpdateObject -> OldCadDocObjId:'" + OldCadDocObjId + "', NewCadDocObjId:'" + NewCadDocObjId + "'");

                        // check if these objects are different
                        if (NewCadDocObjId != OldCadDocObjId)
                        {
                            // the user has selected a different standard part -> create a superseded relation !
                            _Log.WriteLine ("UpdateItem.UpdateObject -> superseding standard part CAD document object");
                            // Storing the old id on the returned object is the only supersede step
                            // taken in this method.
                            NewStdPartCadDocPdmObj.PwbSupersedes = OldCadDocObjId;
                        }

                        // Appended whether or not the ids differ, and before the updated object,
                        // so the response then lists the CAD document first.
                        _ResponseFunctionXmlElement.AppendChild(NewStdPartCadDocPdmObj.GetXmlElement());
                    }
                    else
                    {
                        _Log.WriteLine("UpdateItem.UpdateObject -> NewStdPartCadDocPdmObj == null !");
                    }
                }
            }

            // Runs after the standard part handling and before the updated object's XML is
            // appended.
            AddGenerationChangeInfo(ObjectData, ObjectIt, ref UpdatedObject);

            _ResponseFunctionXmlElement.AppendChild(UpdatedObject.GetXmlElement());
        }
    }
}
