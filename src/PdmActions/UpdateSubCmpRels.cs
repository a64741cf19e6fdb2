/*
 * For each requested object, moves its stored document-structure relations to the newest
 * generation of their child when that child is out of date. The information attribute selects the
 * relations: "-" selects all of them, and any other value selects only children whose identifying
 * name equals it. A move creates a new relation to the newest generation with the old relation's
 * instance name, trafo, description and any classification, then deletes the old one. Moved pairs
 * are appended as new relation plus newest child, and up-to-date pairs are appended unchanged.
 */
namespace PwbServerAddin.PdmActions
{
    using System;
    using System.Collections.Generic;
    using System.Xml;

    using P = PwbServerAddin.Base;
    using A = PwbServerAddin.Base.ArasUtil;
    using PA = PwbArasCommon;

    using Aras.IOM;

    /// <summary>
    /// Given the child of the selected BOM, moves a relation to the newest version of the child
    /// </summary>
    class UpdateSubCmpRels : PdmAction
    {
        public UpdateSubCmpRels(Innovator InnovatorObj, XmlElement RequestFunctionElement, P.PdmSessionInfo PdmSessionInfoObj, ref XmlElement ResponseFunctionXmlElement, ref PA.TempFileWriter Log)
            : base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref Log) { }

        public override XmlDocument PerformAction()
        {
            _Log.WriteLine("UpdateSubCmpRels.PerformAction");
			  
			  // retrieve data F_CompContextRelHandling ($(multiCmpContextRelRule) on the client - might be "-" as well )
			  // from the RequestFunctionElement
        string relationIdentifierToMove = "";

        // Without the attribute the selector stays empty, so only a child whose identifying name
        // is empty would match.
        if (_RequestFunctionElement.HasAttribute("information"))
        {
            relationIdentifierToMove = _RequestFunctionElement.GetAttribute("information");
        }
        _Log.WriteLine("ChildDocNumberToUpdate:'" + relationIdentifierToMove + "'");
	  
			  XmlNodeList objectNodes = _RequestFunctionElement.SelectNodes("o");
            foreach (XmlNode objectNode in objectNodes)
            {
                string objectId = _XmlUtilObj.GetNodeValueByXPath(objectNode, "a[@name=\"OBID\"]");
						  _Log.WriteLine("UpdateSubCmpRels.PerformAction : OBID = [" + objectId + "]");
						  
						  string db_class = _XmlUtilObj.GetNodeValueByXPath(objectNode, "a[@name=\"Class\"]");
						  // The mapped main class is used as the Aras item type in the lookup
						  // below.
						  db_class = _PdmNodeUtilObj.GetPdmMainClass(db_class);
						  _Log.WriteLine("UpdateSubCmpRels.PerformAction : PdmClass = [" + db_class + "]");
						  
                try
                {
						      Item childItem = _Innovator.getItemById(db_class, objectId);
						      _ArasUtilObj.CheckItem(childItem, "Object of type " + db_class + " does not exist.");
						      P.PdmObject childObject = new P.PdmObject(_Innovator, _PdmSessionInfoObj, ref childItem, ref _ResponseXmlDoc, ref _Log);
						      
						      // Each returned relation's target is the child checked against the
						      // selector and against its newest generation.
						      ICollection<P.PdmRelation> bomRelations = childObject.ExpandStoredDocStrucRels();
							   
							   foreach (P.PdmRelation bomRelation in bomRelations)
                    {
								     P.PdmObject relatedChildPdmObj = bomRelation.GetTargetPdmObject();
								     string currentIdentifyingName = relatedChildPdmObj.GetIdentifyingName();
								     _Log.WriteLine("CurrentIdentifyingName:'" + currentIdentifyingName + "'");
							   
                        // Example: with information "-" every relation is handled. With
                        // information "X", only the relation whose target's identifying name is
                        // exactly "X" is handled, and the other relations add nothing to the
                        // response.
                        if ( ( relationIdentifierToMove == "-")
                          || ( relationIdentifierToMove == currentIdentifyingName) )
                        {
							         // A relation whose target has no item is skipped, and nothing
							         // is appended for it.
							         if (relatedChildPdmObj.InternalItem != null)
								      {
									       string sStartGen = "";
									       string sTargetGen = "";
									       // Fills the start and target generation of the child
									       // and returns the item used as the newest generation.
									       // Differing values mean a newer generation exists and
									       // the relation is moved; equal values leave the
									       // relation as it is.
									       Item currentGen = _ArasUtilObj.GetItemGenerationInfo(_Innovator, relatedChildPdmObj.InternalItem, ref sStartGen, ref sTargetGen);
									       
									       if (sStartGen != sTargetGen)
									       {
										         P.PdmObject newestChildObj = new P.PdmObject(_Innovator, GetSessionInfo(), ref currentGen, ref _ResponseXmlDoc, ref _Log);
                               
                                 P.PdmRelation newPdmRel;
                                 // DeleteOldRelation is true, so the relation is moved rather than
                                 // copied.
                                 CopyRelation(
                                    childObject, 
                                    relatedChildPdmObj,
                                    newestChildObj,
                                    bomRelation,
                                    /*DeleteOldRelation*/ true,
                                    out newPdmRel);
                                    
                                 _ResponseFunctionXmlElement.AppendChild(newPdmRel.GetXmlElement());
                                 _ResponseFunctionXmlElement.AppendChild(newestChildObj.GetXmlElement());
									       }
									       else
									       {
                                 // both are up-to-date so nothing changes on the client
                                 _ResponseFunctionXmlElement.AppendChild(bomRelation.GetXmlElement());
                                 _ResponseFunctionXmlElement.AppendChild(relatedChildPdmObj.GetXmlElement());
								      }
							      }
							   }
							}
						} 
                catch (PA.PwbException e)
                {
						      // Only a PwbException is caught. It is reported for this object, and
						      // the loop continues with the next o element; any other exception
						      // leaves PerformAction.
						      Item errItem = e.ErrorItem;
                    if (errItem != null)
                    {
							      AddErrorMessageToUser(errItem);
						      }
                    else
						      {
							      AddMessageToUser(e.Message, P.MessageType.Error);
						      }
                }
            }            
            return _ResponseXmlDoc;
		  }

        /// <summary>
        /// Creates a relation of the session's document-structure main class from ParentObject to
        /// the newest child and copies the existing relation's values onto it. When
        /// DeleteOldRelation is set, the old relation is deleted afterwards. The new relation is
        /// returned wrapped and locked.
        /// </summary>
        private void CopyRelation(
            P.PdmObject ParentObject,
            P.PdmObject RelatedChildPdmObj,
            P.PdmObject NewestChildPdmObj,
            P.PdmRelation ExistingPdmRel, 
            bool DeleteOldRelation, 
            out P.PdmRelation NewPdmRel)
        {
            string iNameAttr = GetSessionInfo().GetCatiaDocStructInstanceNameAttr();
            string iTrafoAttr = GetSessionInfo().GetCatiaDocStructTrafoAttr();
            string iDescAttr = GetSessionInfo().GetCatiaDocStructInstanceDescAttr();
            
            string iName = ExistingPdmRel.GetPdmAttrVal(iNameAttr);
            string iTrafo = ExistingPdmRel.GetPdmAttrVal(iTrafoAttr);
            string iDesc = ExistingPdmRel.GetPdmAttrVal(iDescAttr);

            // The old child's id is looked up only when deleting, and it is used only in the log
            // line.
            string oldChildId = "";

            if (DeleteOldRelation)
            {
                oldChildId = RelatedChildPdmObj.InternalItem.getID();            
            }

            _Log.WriteLine("UpdateSubCmpRels.PerformAction -> copying '" + iName + "' / '" + iTrafo + "' / '" + iDesc + "' / '" + oldChildId + "'");

            IDictionary<string, string> relationAttributes = new Dictionary<string, string>();

            relationAttributes.Add(iNameAttr, iName);
            relationAttributes.Add(iTrafoAttr, iTrafo);
            relationAttributes.Add(iDescAttr, iDesc);

            string iClassification = ExistingPdmRel.InternalItem.getProperty("classification");

            // An empty or missing classification is left out of the attribute map, so no
            // classification value is passed to the new relation.
            if (string.IsNullOrEmpty(iClassification) == false)  //#072
            { relationAttributes.Add("classification", iClassification); }

            string mainClass = GetSessionInfo().GetCatiaDocStructMainClass();
            
            Item newDocRelItem = ParentObject.CreateRelation(
                NewestChildPdmObj.InternalItem,
                mainClass,
                relationAttributes,
                   A.Versioning.False);

            if (DeleteOldRelation)
            {
                // The old relation is deleted only once the new one exists, so a failed creation
                // leaves it in place; a failed delete only adds a warning.
                DeleteInstanceRelation(ExistingPdmRel.InternalItem, /*RemoveFromClient*/ false);
                AddMessageToUser(
                    "Moved relation from " + RelatedChildPdmObj.GetIdentifyingName() + " (" + RelatedChildPdmObj.GetVersion() + ") to " + 
                    NewestChildPdmObj.GetIdentifyingName() + " (" + NewestChildPdmObj.GetVersion() + ")", P.MessageType.Information);
            }
            else
            {
                // With DeleteOldRelation false, the old relation stays, and the message reports a
                // copy instead of a move.
                AddMessageToUser(
                    "Copied relation from " + RelatedChildPdmObj.GetIdentifyingName() + " (" + RelatedChildPdmObj.GetVersion() + ") to " + 
                    NewestChildPdmObj.GetIdentifyingName() + " (" + NewestChildPdmObj.GetVersion() + ")", P.MessageType.Information);
            }
            
            // The wrapper expands left to right, so its target is the newest child. It is locked
            // before being returned to the caller.
            NewPdmRel = new P.PdmRelation(_Innovator, GetSessionInfo(), newDocRelItem, /*IsLeftToRightExpand*/ true, ref _ResponseXmlDoc, ref _Log);

            NewPdmRel.BasicLock();
        }
    }
}
