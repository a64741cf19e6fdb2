/*
 * Synchronizes the BOM of one parent part with a client request. Children marked create become BOM
 * instances, and children marked delete lose instances. The parent is loaded from the new-revision
 * id or the OBID, and it may be replaced by a new locked generation. Its existing BOM is then
 * expanded into a map from child id to ExpandTarget. CreateInstance reuses or extends that map,
 * and DeleteInstances reads it when the client's relation ids cannot be used. Touched relations
 * and the parent are appended to the response element, followed by the collected user messages.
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

	class SynchronizeSubParts : PdmAction
	{

		public SynchronizeSubParts(Innovator InnovatorObj, XmlElement RequestFunctionElement, P.PdmSessionInfo PdmSessionInfoObj, ref XmlElement ResponseFunctionXmlElement, ref PA.TempFileWriter Log)
			: base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref Log) { }

        public override XmlDocument PerformAction()
        {
			   _Log.WriteLine("SynchronizeSubParts.PerformAction");
			   
            P.PdmObject ParentPartPdmObj = null;
			   IDictionary<string, P.ExpandTarget> ExpandTargets = null;
			
            // The (parent) part always is the o element
            XmlElement o = _XmlUtilObj.GetFirstChildXmlElement(_RequestFunctionElement, "o");
				
				
				// ObjectInputData reads the parent's o element. Its class, ids and version flags
				// steer every step below.
				P.ObjectInputData objectData = new P.ObjectInputData(o);
				
				// The main class serves as the Aras item type for whichever id is loaded.
				string pdmMainClass = _PdmNodeUtilObj.GetPdmMainClass(objectData.Class);
				Item ParentPartItem = null;
				
				// When the client reports a newly created revision, that revision's id is loaded
				// instead of OBID. The BOM is then edited on the new revision rather than on the
				// item the client sent.
				if (objectData.IsNewRevisionCreated())
				{
					ParentPartItem = _Innovator.getItemById(pdmMainClass, objectData.CreatedNewRevision);
					_ArasUtilObj.CheckItem(ParentPartItem, "Object of type " + pdmMainClass + " does not exist.");
				}
				else
				{
					ParentPartItem = _Innovator.getItemById(pdmMainClass, objectData.Obid);
					_ArasUtilObj.CheckItem(ParentPartItem, "Object of type " + pdmMainClass + " does not exist.");
				}
								
				ParentPartPdmObj = new P.PdmObject(_Innovator, GetSessionInfo(), ref ParentPartItem, ref _ResponseXmlDoc, ref _Log);
			   // The request's flags are copied onto the object because the branch below reads
			   // CreateNewVersion and IsNewRevisionCreated from it.
			   ParentPartPdmObj.CreateNewVersion = objectData.CreateNewVersion;
			   ParentPartPdmObj.CreatedNewRevision = objectData.CreatedNewRevision;
			   // Keeps the object first loaded. The id comparison below and
			   // AddGenerationChangeInfo use it as the state before any new generation.
			   P.PdmObject oldParentPartPdmObj = ParentPartPdmObj;

           P.PdmObject newGenerationObj;

			   // A new generation is made only when the request asks for one and the session has
			   // versioning enabled. Its BOM is expanded, so ExpandTargets then describes the new
			   // generation. The parent object is swapped for the new generation only when no new
			   // revision was created; otherwise creates and deletes still go to the loaded
			   // revision.
			   if (	 ParentPartPdmObj.CreateNewVersion 
				 && _PdmSessionInfoObj.IsVersioningEnabled() )
			   {
					newGenerationObj = ParentPartPdmObj.CreateNewGeneration(/*SetFlags*/true);
					// The new generation is locked before its BOM is expanded or any relation is
					// added to it.
					newGenerationObj.Lock();
					ExpandTargets = GetBomExpandTargets(newGenerationObj);
					
					if (ParentPartPdmObj.IsNewRevisionCreated() == false)
					{
						ParentPartPdmObj = newGenerationObj;
					}					
			   }
			   else
			   {
					// Without a new generation, the BOM of the parent as loaded is expanded.
					ExpandTargets = GetBomExpandTargets(ParentPartPdmObj);
			   }
								
            XmlElement children = _XmlUtilObj.GetFirstChildXmlElement(_RequestFunctionElement, "children");
            // Only o children whose action is create are taken here. r children whose action is
            // delete are read later in DeleteInstances, so all creates run before any delete.
            List<XmlElement> creates = _XmlUtilObj.GetChildXmlElements(children, "o", "action", "create");
				
            foreach (XmlElement create in creates)
            {
                // ExpandTargets is passed by ref and grows when a child is new. A second create
                // for the same child id in one request therefore adds an instance to the relation
                // the first create made.
                CreateInstance(ParentPartPdmObj, create, ref ExpandTargets);
            }

				
            // Decides whether relation ids sent by the client still point at relations of the
            // parent being edited. Example: no new revision and the same parent id gives true. A
            // new revision with versioning enabled gives false, so each delete is mapped through
            // ExpandTargets. Versioning disabled always gives true.
            bool regardRelationIds = false;

				if (		(ParentPartPdmObj.IsNewRevisionCreated() == false)
					 && (ParentPartPdmObj.InternalItem.getID() == oldParentPartPdmObj.InternalItem.getID()) )
				{
					regardRelationIds = true;
				}
				else
				{ 
					if (_PdmSessionInfoObj.IsVersioningEnabled() == false)
					{
						regardRelationIds = true;
					}
				}
				
				// Runs after the creates, with the same ExpandTargets, so relations created in
				// this request can be found when deletes are mapped.
				DeleteInstances(ParentPartPdmObj, children, ref ExpandTargets, regardRelationIds);
				
				// ParentPartPdmObj is passed by ref, so the object appended below is whatever this
				// call leaves in the variable.
				AddGenerationChangeInfo(objectData, 
                                    oldParentPartPdmObj.InternalItem,
                                    ref ParentPartPdmObj);

				// make relations as fast as possible available
				_ResponseFunctionXmlElement.AppendChild(ParentPartPdmObj.GetXmlElement());

            // The collected _UserMessages are written into the response only here, after all
            // creates and deletes.
            AddUserMessagesToResponseXml();

            return _ResponseXmlDoc;
        }

        /// <summary>
        /// Adds one BOM instance for a create element. If the parent already has a part-to-part
        /// relation to the child, the instance is added to it. Otherwise the relation is created,
        /// recorded in ExpandTargets, locked and given the instance.
        /// </summary>
        protected void CreateInstance(P.PdmObject ParentPartPdmObj, XmlElement CreateXmlElem, ref IDictionary<string, P.ExpandTarget> ExpandTargets)
        {
            _ArasUtilObj.CheckForNull(ParentPartPdmObj, "Parameter ParentPartPdmObj is null.");
            _ArasUtilObj.CheckForNull(CreateXmlElem, "Parameter CreateXmlElem is null.");

            // Read the id of the part
            string childPartId = _XmlUtilObj.GetNodeValueByXPath(CreateXmlElem, "a[@name=\"OBID\"]");
				
				// Read the values to build the to-be-created instance from
            string CatiaInstanceName;
				string TrafoMatrix;
				string CatiaInstanceDescription;
				GetInstanceInformationFromCreateXmlElement(CreateXmlElem, out CatiaInstanceName, out TrafoMatrix, out CatiaInstanceDescription);

				// The key is the child's OBID from the request, matched against the child ids that
				// GetBomExpandTargets returned or earlier creates added.
				if (ExpandTargets.ContainsKey(childPartId))
            {
					_Log.WriteLine("part-to-part relation already exists");
					_UserMessages.Add(new UserMessage("Added instance '" + CatiaInstanceName + "' to BOM part-to-part relation.", P.MessageType.Information));
					
					// part-to-part relation between ParentPart and CurrentChildPart already exists
               P.ExpandTarget target = ExpandTargets[childPartId];
               
					List<P.PdmRelation> partToPartRels = target.PdmRels;
					
					// Exactly one relation per child is expected. Zero or several relations to the
					// same child raise a PwbException, and nothing in this class catches it.
					if (partToPartRels.Count != 1)
					{
						throw new PA.PwbException("SynchronizeSubParts.PerformAction -> PdmRelList.Count == " + partToPartRels.Count + " != 1 !");
					}
					
                P.PdmRelation BomPartToPartObj = partToPartRels[0];   
					AddBomInstanceToPartToPartRel(CatiaInstanceName, TrafoMatrix, CatiaInstanceDescription, BomPartToPartObj);   
					// Only the relation's XML is appended on this path. The parent is appended
					// later by PerformAction.
					_ResponseFunctionXmlElement.AppendChild(BomPartToPartObj.GetXmlElement());                           
            }
            else
            {
					_Log.WriteLine("part-to-part relation does not exist yet");

					// part-to-part does not exist (yet)
               string childPartClass = _XmlUtilObj.GetNodeValueByXPath(CreateXmlElem, "a[@name=\"Class\"]");
					string childPartPdmMainClass = _PdmNodeUtilObj.GetPdmMainClass(childPartClass);
					
					// The child is loaded with its main class as the item type.
					Item CurrentChildPartItem = _Innovator.getItemById(childPartPdmMainClass, childPartId);
					_ArasUtilObj.CheckItem(CurrentChildPartItem, "Object of type " + childPartPdmMainClass + " does not exist.");
					
					// #60193 260514
					if (CurrentChildPartItem.isError())
					{
						throw new PA.PwbException("SynchronizeSubParts.PerformAction -> CurrentChildPartItem.isError !");
					}
					
                // The relation is created on the parent, pointing at the child, with the session's
                // BOM relation type and a null attribute map.
                Item BomPartToPartItem = ParentPartPdmObj.CreateRelation(
						CurrentChildPartItem,
						GetSessionInfo().GetArasBomRelationType(),
						null, 
                A.Versioning.False);
					
					P.PdmObject CurrentChildPartPdmObj = new P.PdmObject(_Innovator, GetSessionInfo(), ref CurrentChildPartItem, ref _ResponseXmlDoc, ref _Log);
					// The wrapper has the parent as source and the child as target, which the
					// message below reads back through GetSourcePdmObject and GetTargetPdmObject.
					P.PdmRelation bomRelToAdd = new P.PdmRelation(_Innovator, GetSessionInfo(), ParentPartPdmObj, BomPartToPartItem, CurrentChildPartPdmObj, /*IsLeftToRightExpand*/true, ref _ResponseXmlDoc, ref _Log);
					
					_UserMessages.Add(new UserMessage("Created '" + bomRelToAdd.GetPdmMainClass() + "' relation between '" + bomRelToAdd.GetSourcePdmObject().GetIdentifyingName() +
													"' and '" + bomRelToAdd.GetTargetPdmObject().GetIdentifyingName() + "'.", P.MessageType.Information));
                
					P.ExpandTarget expandTarget = new P.ExpandTarget(CurrentChildPartPdmObj);
					expandTarget.AddPdmRelation(bomRelToAdd);
					// Recording the relation here sends later creates for the same child down the
					// first branch, and lets DeleteInstances map deletes onto it.
					ExpandTargets.Add(childPartId, expandTarget);
					AddBomInstanceToPartToPartRel(CatiaInstanceName, TrafoMatrix, CatiaInstanceDescription, bomRelToAdd);
					
					// lock new relation
					bomRelToAdd.BasicLock();

					
					// Both the new relation and the parent are appended on this path. With several
					// new children, the parent appears once per new child plus once more at the
					// end of PerformAction.
					_ResponseFunctionXmlElement.AppendChild(bomRelToAdd.GetXmlElement());
					
					// #23 : add the part to the response at the end of the operation (if out transaction is done before, the wait cursor is finished too early)
					_ResponseFunctionXmlElement.AppendChild(ParentPartPdmObj.GetXmlElement());
            }
        }     
        
        
        
        /// <summary>
        /// For each r element whose action is delete, this method finds the BOM relation and
        /// removes the named instances from it. The relation is appended to the response only if it
        /// still exists afterwards.
        /// </summary>
        protected void DeleteInstances(P.PdmObject ParentPartPdmObj, XmlElement ChildrenXmlElem, ref IDictionary<string, P.ExpandTarget> ExpandTargets, bool UseRelationIds)
        {
            _ArasUtilObj.CheckForNull(ChildrenXmlElem, "Parameter ChildrenXmlElem is null");

            List<XmlElement> deletes = _XmlUtilObj.GetChildXmlElements(ChildrenXmlElem, "r", "action", "delete");

            foreach (XmlElement delete in deletes)
            {
                // #131
                string oldChildPartId = _XmlUtilObj.GetNodeValueByXPath(delete, "a[@name=\"OBID\"]");
                string oldChildPartClass = _XmlUtilObj.GetNodeValueByXPath(delete, "a[@name=\"Class\"]");
                
                // The r element's OBID and Class identify the relation item itself, not the child
                // part, which is why the item is wrapped as a PdmRelation below.
                Item BomPartToPartItem = _Innovator.getItemById(oldChildPartClass, oldChildPartId);
                
                // A relation that cannot be found is logged and skipped, so one stale delete does
                // not stop the others.
                if (BomPartToPartItem == null)
                {
                    _Log.WriteLine("SynchronizeSubParts.DeleteInstances -> did not find RelationItem(" + oldChildPartClass + "/" + oldChildPartId + "), continuing");
                    continue;
                } 
                
                P.PdmRelation BomPartToPartObj = new P.PdmRelation(_Innovator, GetSessionInfo(), BomPartToPartItem, /*IsLeftToRightExpand*/true, ref _ResponseXmlDoc, ref _Log);
                
                // When the client's relation ids cannot be used, the loaded relation only serves
                // to find the child. Its target's id selects the ExpandTarget of the current
                // parent, whose single relation then replaces it. A child absent from the map
                // makes the IDictionary indexer throw KeyNotFoundException.
                if (UseRelationIds == false)
                {
                    P.PdmObject oldPartPdmObj = BomPartToPartObj.GetTargetPdmObject();
                    P.ExpandTarget et = ExpandTargets[oldPartPdmObj.InternalItem.getID()];
                    List<P.PdmRelation> partToPartRels = et.PdmRels;

                    if (partToPartRels.Count != 1)
                    {
                        throw new PA.PwbException("SynchronizeSubParts.DeleteInstances -> PdmRelList.Count == " + partToPartRels.Count + " != 1 !");
                    }

                    BomPartToPartObj = partToPartRels[0];

                    BomPartToPartItem = BomPartToPartObj.InternalItem;
                    // The id and type are replaced as well, so the log line and the existence
                    // check below refer to the mapped relation.
                    oldChildPartId = BomPartToPartObj.InternalItem.getID();
                    oldChildPartClass = BomPartToPartObj.InternalItem.getType();
                }
                
                string xPath = "catiaProperties/a[@name=\"CatiaInstanceNames\"]";
                string anInstanceNameToDelete = _XmlUtilObj.GetNodeValueByXPath(delete, xPath);
                // ParseMultiQuantityString splits the field into the names that
                // RemoveBomInstanceFromPartToPartRel matches against instance names.
                string[] InstanceNamesToDelete = ParseMultiQuantityString(anInstanceNameToDelete);
                _Log.WriteLine("'" + oldChildPartId + "' / '" + oldChildPartClass + "' / InstanceNameToDelete:'" + anInstanceNameToDelete + "'");

                RemoveBomInstanceFromPartToPartRel(InstanceNamesToDelete, BomPartToPartObj);
                
                // The removal step may delete the whole relation when its quantity reaches zero.
                // In that case the relation was already listed for removal at the client, and this
                // check keeps it out of the response.
                if (_ArasUtilObj.ItemExists(_Innovator, oldChildPartClass, oldChildPartId))
                {
                    _ResponseFunctionXmlElement.AppendChild(BomPartToPartObj.GetXmlElement());
                }
            }
        }

		// Returns key: child ids, value: P.ExpandTarget with PdmRels with Source = ParentPartPdmObj
		protected IDictionary<string, P.ExpandTarget> GetBomExpandTargets(P.PdmObject ParentPartPdmObj)
		{
			_ArasUtilObj.CheckForNull(ParentPartPdmObj, "Parameter ParentPartPdmObj is null");							

			P.PdmTree pdmTree = new P.PdmTree(_Innovator, GetSessionInfo(), ParentPartPdmObj, ref _ResponseXmlDoc, ref _Log);
			// Result messages from the tree are switched off for this internal expand, so they do
			// not reach the user.
			pdmTree.AddResultMessages = false;
         
         string expandResult = "";
         string relType = GetSessionInfo().GetArasBomRelationType();
         bool leftToRight = true;
         string objType = GetSessionInfo().GetArasBomObjectType();

         // Expands left to right from the parent along the session's BOM relation type toward its
         // BOM object type. expandResult is filled but not read here; only the ExpandTargets are
         // returned.
         pdmTree.Expand(relType, leftToRight, objType, ref expandResult);

			return pdmTree.GetExpandTargets();         
		}

        // Reads instance name and trafo matrix from an XML element that has the following structure:
        //<o action = "create">
        //    <a name="OBID">310EFB549C41E840B4620097A66242F9</a>
        //    <a name="Class">Part-Catia-BOM</a>
        //    <catiaProperties>
        //        <a name="CatiaInstanceName">Ziff: DataRequest_C1-3_1.CATFct1\Zif: N105343v2\DataRequest_C16_1_4_1.Product12</a>
        //    </catiaProperties>
        //    <catiaMatrix> (optional)
        //        <a name="CatiaMatrix11">1</a>
        //        <a name="CatiaMatrix12">0</a>
        //        <a name="CatiaMatrix13">0</a>
        //        <a name="CatiaMatrix14">0</a>
        //        <a name="CatiaMatrix21">0</a>
        //        <a name="CatiaMatrix22">1</a>
        //        <a name="CatiaMatrix23">0</a>
        //        <a name="CatiaMatrix24">0</a>
        //        <a name="CatiaMatrix31">0</a>
        //        <a name="CatiaMatrix32">0</a>
        //        <a name="CatiaMatrix33">1</a>
        //        <a name="CatiaMatrix34">0</a>
        //        <a name="CatiaMatrix41">0</a>
        //        <a name="CatiaMatrix42">0</a>
        //        <a name="CatiaMatrix43">0</a>
        //        <a name="CatiaMatrix44">1</a>
        //    </catiaMatrix>
        //</o>
        private void GetInstanceInformationFromCreateXmlElement(XmlElement CreateXmlElem, out string CatiaInstanceName, out string TrafoMatrix, out string CatiaInstanceDescription)
        {
            _ArasUtilObj.CheckForNull(CreateXmlElem, "Parameter CreateXmlElem is null.");
		  
            // Get Catia Instance Name
            string xPath = "catiaProperties/a[@name=\"CatiaInstanceNames\"]";
            string CatiaInstanceNamesElement = _XmlUtilObj.GetNodeValueByXPath(CreateXmlElem, xPath);	

            // The plural CatiaInstanceNames attribute is read first. Only when it is missing is
            // the singular CatiaInstanceName shown in the sample above read.
            if (CatiaInstanceNamesElement == null)
            {
                xPath = "catiaProperties/a[@name=\"CatiaInstanceName\"]";
                CatiaInstanceNamesElement = _XmlUtilObj.GetNodeValueByXPath(CreateXmlElem, xPath);
            }

                CatiaInstanceName = TrimString(CatiaInstanceNamesElement);													
		  
            // Get passed transformation matrix
            // catiaMatrix is optional, because it may not exist for a new to be created part! 
            TrafoMatrix = "";

            // The sixteen entries are read row by row, from 11 to 44, and joined with single
            // spaces, with no trailing space. Example: the identity matrix in the sample gives "1
            // 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1". Without catiaMatrix the string still has sixteen
            // space-separated slots, each holding whatever TrimString returns for a missing value.
            xPath = "catiaMatrix/a[@name=\"CatiaMatrix11\"]";
            TrafoMatrix = TrafoMatrix + TrimString(_XmlUtilObj.GetNodeValueByXPath(CreateXmlElem, xPath)) + " ";

            xPath = "catiaMatrix/a[@name=\"CatiaMatrix12\"]";
            TrafoMatrix = TrafoMatrix + TrimString(_XmlUtilObj.GetNodeValueByXPath(CreateXmlElem, xPath)) + " ";

            xPath = "catiaMatrix/a[@name=\"CatiaMatrix13\"]";
            TrafoMatrix = TrafoMatrix + TrimString(_XmlUtilObj.GetNodeValueByXPath(CreateXmlElem, xPath)) + " ";

            xPath = "catiaMatrix/a[@name=\"CatiaMatrix14\"]";
            TrafoMatrix = TrafoMatrix + TrimString(_XmlUtilObj.GetNodeValueByXPath(CreateXmlElem, xPath)) + " ";

            xPath = "catiaMatrix/a[@name=\"CatiaMatrix21\"]";
            TrafoMatrix = TrafoMatrix + TrimString(_XmlUtilObj.GetNodeValueByXPath(CreateXmlElem, xPath)) + " ";

            xPath = "catiaMatrix/a[@name=\"CatiaMatrix22\"]";
            TrafoMatrix = TrafoMatrix + TrimString(_XmlUtilObj.GetNodeValueByXPath(CreateXmlElem, xPath)) + " ";

            xPath = "catiaMatrix/a[@name=\"CatiaMatrix23\"]";
            TrafoMatrix = TrafoMatrix + TrimString(_XmlUtilObj.GetNodeValueByXPath(CreateXmlElem, xPath)) + " ";

            xPath = "catiaMatrix/a[@name=\"CatiaMatrix24\"]";
            TrafoMatrix = TrafoMatrix + TrimString(_XmlUtilObj.GetNodeValueByXPath(CreateXmlElem, xPath)) + " ";

            xPath = "catiaMatrix/a[@name=\"CatiaMatrix31\"]";
            TrafoMatrix = TrafoMatrix + TrimString(_XmlUtilObj.GetNodeValueByXPath(CreateXmlElem, xPath)) + " ";

            xPath = "catiaMatrix/a[@name=\"CatiaMatrix32\"]";
            TrafoMatrix = TrafoMatrix + TrimString(_XmlUtilObj.GetNodeValueByXPath(CreateXmlElem, xPath)) + " ";

            xPath = "catiaMatrix/a[@name=\"CatiaMatrix33\"]";
            TrafoMatrix = TrafoMatrix + TrimString(_XmlUtilObj.GetNodeValueByXPath(CreateXmlElem, xPath)) + " ";

            xPath = "catiaMatrix/a[@name=\"CatiaMatrix34\"]";
            TrafoMatrix = TrafoMatrix + TrimString(_XmlUtilObj.GetNodeValueByXPath(CreateXmlElem, xPath)) + " ";

            xPath = "catiaMatrix/a[@name=\"CatiaMatrix41\"]";
            TrafoMatrix = TrafoMatrix + TrimString(_XmlUtilObj.GetNodeValueByXPath(CreateXmlElem, xPath)) + " ";

            xPath = "catiaMatrix/a[@name=\"CatiaMatrix42\"]";
            TrafoMatrix = TrafoMatrix + TrimString(_XmlUtilObj.GetNodeValueByXPath(CreateXmlElem, xPath)) + " ";

            xPath = "catiaMatrix/a[@name=\"CatiaMatrix43\"]";
            TrafoMatrix = TrafoMatrix + TrimString(_XmlUtilObj.GetNodeValueByXPath(CreateXmlElem, xPath)) + " ";

            xPath = "catiaMatrix/a[@name=\"CatiaMatrix44\"]";
            TrafoMatrix = TrafoMatrix + TrimString(_XmlUtilObj.GetNodeValueByXPath(CreateXmlElem, xPath));
            
            // The description is always empty; nothing in the create element is read for it.
            CatiaInstanceDescription = "";
        }
        
        /// <summary>
        /// Creates one BOM instance relationship under the part-to-part relation. It carries the
        /// instance name, the trafo string and the description under the attribute names the
        /// session supplies.
        /// </summary>
        private void AddBomInstanceToPartToPartRel(string InstanceName, string TrafoMatrix, string InstanceDescription, P.PdmRelation BomPartToPartObj)
        {
            _Log.WriteLine("SynchronizeSubParts.AddBomInstanceToPartToPartRel -> adding instance '" + InstanceName + "' to 'BOM part-to-part relation'");
            
            IDictionary<string, string> bomInstanceAttrValues = new Dictionary<string, string>();
            // The three keys come from the session. Dictionary.Add would throw if two of those
            // attribute names were equal.
            bomInstanceAttrValues.Add(GetSessionInfo().GetCatiaInstanceNameAttr(), InstanceName);
            bomInstanceAttrValues.Add(GetSessionInfo().GetCatiaTrafoAttr(), TrafoMatrix);
            bomInstanceAttrValues.Add(GetSessionInfo().GetCatiaInstanceDescAttr(), InstanceDescription);
            
            try
            {

                // A null related item is passed, so the instance holds only its attribute values.
                // It is created with Versioning.Ignore.
                BomPartToPartObj.CreateRelation(
                  null,
                  GetSessionInfo().GetArasBomInstanceType(),
                  bomInstanceAttrValues,
                  /*versioning*/A.Versioning.Ignore);
                
            }
            catch (PA.PwbException e)
            {
                // A PwbException from the create becomes a user error message, and the method
                // still goes on to lock the relation.
                AddErrorMessageToUser(e);
            }

            BomPartToPartObj.BasicLock();
        }

        private void RemoveBomInstanceFromPartToPartRel(string[] InstanceNames, P.PdmRelation BomPartToPartObj)
        {
            _Log.WriteLine("SynchronizeSubParts.RemoveBomInstanceFromPartToPartRel -> removing instance '" + string.Join(",", InstanceNames) + "' from BOM part-to-part relation");
            _UserMessages.Add(new UserMessage("Removing instance from BOM part-to-part relation.", P.MessageType.Information));
            
            // Loads the relation's relationships of the BOM instance type. An error result stops
            // the method with a PwbException before anything is deleted.
            Item itemWithAffectedRelation = BomPartToPartObj.InternalItem.fetchRelationships (GetSessionInfo().GetArasBomInstanceType());

            if (itemWithAffectedRelation.isError())
            {
                throw new PA.PwbException("SynchronizeSubParts.RemoveBomInstanceFromPartToPartRel (" + string.Join(",", InstanceNames) + ") -> " + itemWithAffectedRelation.getErrorString());
            }
            
            // Look for the element with the connection id and remove all other configurations
            Item BomInstanceRelationshipsItems = itemWithAffectedRelation.getItemsByXPath("//Item/Relationships/Item");
            // Holds only the outcome of the most recent successful delete, so the decision after
            // the loop rests on the last quantity read.
            bool BomPartToPartHasNoBOMInstance = false;
            
            int count = BomInstanceRelationshipsItems.getItemCount();
            _Log.WriteLine("Count:'" + count + "'");

            for (int i = 0; i < count; i++)
            {
                Item BomInstanceRelationshipsItem = BomInstanceRelationshipsItems.getItemByIndex(i);
                
                string iNameAttr = GetSessionInfo().GetCatiaInstanceNameAttr();
                string CurrentBomInstanceName = BomInstanceRelationshipsItem.getProperty(iNameAttr);
                _Log.WriteLine("CurrentBomInstanceName:'" + CurrentBomInstanceName + "'");
                
                // Array.IndexOf uses string equality, so names must match exactly and
                // case-sensitively. An instance whose name is not listed is kept.
                int found = Array.IndexOf(InstanceNames, CurrentBomInstanceName);

                if (found != -1)
                {
                    string type = BomInstanceRelationshipsItem.getType();
                    string id = BomInstanceRelationshipsItem.getID();

                    try
                    {
                        BomPartToPartObj.DeleteRelation(id, type, A.Versioning.False);
                        BomPartToPartObj.Refresh();
                        // The quantity is read again from the refreshed relation. Example: a
                        // relation with quantity 2 and both instance names listed gives 1 after
                        // the first delete (flag false) and 0 after the second (flag true), so the
                        // relation itself is then deleted. int.Parse throws on a missing or
                        // non-numeric value, and the catch below does not handle that.
                        int newQuantity = int.Parse(BomPartToPartObj.GetPdmAttrVal(GetSessionInfo().GetArasBomQuantityAttr()));	
                        BomPartToPartHasNoBOMInstance = newQuantity == 0;
                        BomPartToPartObj.BasicLock();
						      _UserMessages.Add(new UserMessage("Deleted instance '" + CurrentBomInstanceName + "' of BOM part-to-part relation, updated quantity to '" + newQuantity + "'", P.MessageType.Information));

                    }
                    catch (PA.PwbException e)
                    {
                        // A failed delete is reported, and the loop continues with the next
                        // instance.
                        AddErrorMessageToUser(e);
                    }
                }
            }

            if (BomPartToPartHasNoBOMInstance)
            {
                // The last configuration was deleted so the part-to-part/CAD-to-CAD relation is deleted, too
                Item relationshipItem = BomPartToPartObj.Delete();
                
                // If deleting the relation fails, the error is reported and the method returns
                // before the client is told to drop the relation.
                if (relationshipItem.isError())
                {
                    AddErrorMessageToUser(relationshipItem);
                    return;
                }
                
                SyncPdmUtil SyncPdmUtilObj = new SyncPdmUtil();
                // The deleted relation's id is written into the response element so the client
                // removes the relation on its side.
                SyncPdmUtilObj.AddRelationToRemoveAtClient(BomPartToPartObj.InternalItem.getID(), ref _ResponseFunctionXmlElement);

                _Log.WriteLine("Deleted last instance of BOM part-to-part relation.");
                _UserMessages.Add(new UserMessage("Removed Part BOM relation.", P.MessageType.Information));
            }   
        }
    }
}
