using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;

using Aras.IOM;

using PwbArasCommon;
using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions
{
	internal class DrwNodeForSync : NodeForSync
	{
		private string _CatiaFileName;
		
		//constructor 
		public DrwNodeForSync(XmlElement RequestDrwNodeXmlElement, Innovator InnovatorObj, PwbServerAddin.Base.PdmSessionInfo PdmSessionInfoObj, ref XmlElement ResponseFunctionXmlElement, ref List<UserMessage> UserMessages, ref TempFileWriter Log) : base (RequestDrwNodeXmlElement, InnovatorObj, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref UserMessages, ref Log)
		{
			XmlUtil PwbUtilObj = new XmlUtil();
			
			XmlElement catiaPropsXmlEl
				= PwbUtilObj.GetFirstChildXmlElement(this._RequestNodeXmlElement,"catiaProperties");
			// The file name is read from the "CatiaFileName" entry under catiaProperties of the
			// request node.
			this._CatiaFileName = PwbUtilObj.GetNodeValueByXPath(catiaPropsXmlEl,"a[@name=\"CatiaFileName\"]");
		} //end public DrwNodeForSync
		
		public string CatiaFileName
		{
			get
			{
				return this._CatiaFileName;
			} //end get
			set
			{
				this._CatiaFileName = value;
			} //end set
		} //end public string CatiaFileName
		
		public XmlElement GetResponseXmlElement()
		{
			XmlDocument ResponseFunctionXmlDoc 
				= this._ResponseFunctionXmlElement.OwnerDocument;
			XmlElement respDrwNodeXmlEl = ResponseFunctionXmlDoc.CreateElement("drwNode");
			XmlElement catiaPropsXmlEl = ResponseFunctionXmlDoc.CreateElement("catiaProperties");		
			
			respDrwNodeXmlEl.AppendChild(catiaPropsXmlEl);
			// The drawing response carries only the file name, under catiaProperties.
			this.AddPdmAttribute("CatiaFileName",this._CatiaFileName,ref catiaPropsXmlEl);
			
			return respDrwNodeXmlEl;
		} //end internal XmlElement GetResponseXmlElement
	} //end internal class DrwNodeForSync 
	
	internal class PdmNodeForSync : NodeForSync
	{
		private string _PdmStatusString;
		private PdmStatus _PdmStatus;
		private string _PdmClass;
		private string _PdmInfo;
		private string _PdmKey;
		private string _XmlTag;
		
		private PdmObject _ExistingPdmObject;
		private bool _IsStandardPart;
		private bool _CreateNewVersionAtSync;
		
		//constructor 
		public PdmNodeForSync(XmlElement RequestPdmNodeXmlElement, Innovator InnovatorObj, PwbServerAddin.Base.PdmSessionInfo PdmSessionInfoObj, ref XmlElement ResponseFunctionXmlElement, ref List<UserMessage> UserMessages, ref TempFileWriter Log) : base ( RequestPdmNodeXmlElement, InnovatorObj, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref UserMessages, ref Log)
		{
			this._XmlTag = RequestPdmNodeXmlElement.Name;
			
			this._PdmClass = this._RequestNodeXmlElement.GetAttribute("pdmClass");
			this._PdmInfo = this._RequestNodeXmlElement.GetAttribute("pdmInfo");
			string createNewVersionStr = this._RequestNodeXmlElement.GetAttribute("createNewVersion");
			this._Log.WriteLine("PdmNodeForSync.PdmNodeForSync -> CreateNewVersionStr:'"+createNewVersionStr+"'");
			// Only a case-insensitive "true" switches versioning on. A missing attribute comes
			// back as an empty string from GetAttribute and so means false, as does any other
			// text.
			if (createNewVersionStr.ToUpper()=="TRUE")
			{
				this.CreateNewVersionAtSync = true;
			}
			else
			{
				this.CreateNewVersionAtSync = false;
			} //end if (createNewVersionStr.ToUpper()=="TRUE")
			
			// The setter parses the string into the enum. A missing or unknown pdmStatus throws
			// ApplicationException, so every request node must carry one of the five listed
			// values.
			this.PdmStatusString = this._RequestNodeXmlElement.GetAttribute("pdmStatus");
			
			// For nodes that already have a PDM counterpart, the OBID and Class values under the
			// child pdmNode element take precedence over the pdmClass attribute read above.
			if (this.PdmStatus == PdmStatus.EXISTING || this.PdmStatus == PdmStatus.NEW_IN_TRANSACTION || this.PdmStatus == PdmStatus.TO_BE_DELETED)
			{
				XmlUtil PwbUtilObj = new XmlUtil();
			
				this._PdmKey = PwbUtilObj.GetNodeValueByXPath(this._RequestNodeXmlElement, "pdmNode/a[@name=\"OBID\"]");
				
				this._PdmClass = PwbUtilObj.GetNodeValueByXPath(this._RequestNodeXmlElement, "pdmNode/a[@name=\"Class\"]");
				
			} //end if (...)
		} //end public PdmNodeForSync
		
		//constructor
		public PdmNodeForSync(PdmNode PdmNodeObj, PdmStatus PdmStatusObj, string XmlTag, Innovator InnovatorObj, PwbServerAddin.Base.PdmSessionInfo PdmSessionInfoObj, ref XmlElement ResponseFunctionXmlElement, ref List<UserMessage> UserMessages, ref TempFileWriter Log) : base ( PdmNodeObj, InnovatorObj, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref UserMessages, ref Log)
		{
			// _PdmNode must be assigned before the status, because UpdatePdmKey falls back to its
			// item ID when there is no request element.
			this._PdmNode = PdmNodeObj;
			// The enum setter rebuilds the string, and only NOT_IN_PDM, NEW_IN_TRANSACTION and
			// EXISTING map back. Passing TO_BE_DELETED or TO_BE_MOVED here throws in
			// UpdatePdmStatusString.
			this.PdmStatus = PdmStatusObj;
			this._XmlTag = XmlTag;
			
			this._PdmClass = this._PdmNode.GetPdmClass();
			this._PdmInfo = this._PdmNode.InternalItem.getID();
			
			this._IsStandardPart = false;
		} //end public PdmNodeForSync
		
		#region PDM attributes
		public string XmlTag
		{
			get
			{
				return this._XmlTag;
			} //end get
			set
			{
				this._XmlTag = value;
			} //end set
		} //end public string XmlTag
		
		//pdmStatus must have one of the following values: NEW_IN_TRANSACTION, EXISTING, NOT_IN_PDM, TO_BE_DELETED, TO_BE_MOVED
		public string PdmStatusString
		{
			get
			{
				return this._PdmStatusString;
			} //end get
			set
			{
				this._PdmStatusString = value;
				this.UpdatePdmStatusEnum();
			} //end set
		} //end public string PdmStatusString
		
		public PdmStatus PdmStatus 
		{
			get
			{
				return this._PdmStatus;
			} //end get
			set
			{
				this._PdmStatus = value;
				this.UpdatePdmStatusString();
			} //end set
		} //end public PdmStatus PdmStatus
		
		public string PdmClass
		{
			get
			{
				return this._PdmClass;
			} //end get
			set
			{
				this._PdmClass = value;
			} //end set
		} //end public string PdmClass
		
		public string PdmInfo
		{
			get
			{
				return this._PdmInfo;
			} //end get
			set
			{
				this._PdmInfo = value;
			} //end set
		} //end public string PdmInfo

		public string PdmKey
		{
			get
			{
				return this._PdmKey;
			} //end get
			set
			{
				this._PdmKey = value;
			} //end set
		} //end public string PdmKey
		
		public bool IsStandardPart
		{
			get
			{
				return this._IsStandardPart;
			} //end get
			set
			{
				this._IsStandardPart = value;
			} //end set
		} //end public bool IsStandardPart
		
		public bool CreateNewVersionAtSync
		{
			get
			{
				return this._CreateNewVersionAtSync;
			} //end get
			set
			{
				this._CreateNewVersionAtSync = value;
			} //end set
		} //end public bool CreateNewVersionAtSync
		
		#endregion PDM attributes
		
		#region public methods
		/// <summary>
		/// Loads the item once by _PdmKey and caches it. Later calls return the cached object, even
		/// after ReplacePdmObject or creation has swapped it.
		/// </summary>
		public PdmObject GetPdmObject()
		{
			if (this._ExistingPdmObject == null)
			{
				PdmNodeUtil PwbUtilObj = new PdmNodeUtil();
				
				//allow standard classes such as 'Part' as well as 'Part' with sub-classing (like Part::electric)
				string objType = PwbUtilObj.GetPdmMainClass(this._PdmClass);
			
				ArasUtil ArasUtilObj = new ArasUtil();
				// Loading uses the main class, so a sub-classed value such as "Part::electric" is
				// looked up as "Part". A missing item makes CheckItem fail with the given message.
				Item ExistingItem = this._Innovator.getItemById(objType,this._PdmKey);
				ArasUtilObj.CheckItem(ExistingItem,"Object of type "+objType+" does not exist.");
			
				this._ExistingPdmObject = new PdmObject(this._Innovator, this.GetSessionInfo(), ref ExistingItem, ref this._ResponseXmlDocument, ref this._Log);
				
				// The loaded object is only used as it is, so it must not produce a new version on
				// its own.
				this._ExistingPdmObject.CreateNewVersion = false;
			} //end if (this._ExistingPdmObject == null)
			
			return this._ExistingPdmObject;
		} //end public PdmObject GetPdmObject
		
		//for adding information about parent CA document in case of 'new children'
		public void ReplacePdmObject(ref PdmObject PdmObj)
		{
			this._ExistingPdmObject = PdmObj;
		} //end public void ReplacePdmObject
		
		public void CreatePdmNode(PsnNodeForSync PsnNode, ref List<PdmObject> NewlyCreatedPdmObjs, ref HashSet<RefCatiaFileNodeForSync> RefCatiaFileNodes, ref TempFileWriter Log)
		{
			CreatePdmNode(PsnNode, ref NewlyCreatedPdmObjs, ref RefCatiaFileNodes, ref Log, null, null);
		} //end public void CreatePdmNode
		
		//creates the PDM object and, if a PSN node is given, a matching RefCatiaFileNodeForSync object
		public void CreatePdmNode(PsnNodeForSync PsnNode, ref List<PdmObject> NewlyCreatedPdmObjs, ref HashSet<RefCatiaFileNodeForSync> RefCatiaFileNodes, ref TempFileWriter Log, IDictionary<string, string> PartDialogAttributes, IDictionary<string,string> CadDocDialogAttributes)
		{	
			//get object type from pdmClass of this PdmNodeForSync object
			PdmNodeUtil PwbUtilObj = new PdmNodeUtil();
			
			IDictionary<string,string> MergedDialogAttributes = null;
			bool IgnoreDialogAttributes = false;
			PwbUtilObj.PreProcessDialogAttributes(this.GetSessionInfo(), this._Innovator, this._PdmClass, PartDialogAttributes, CadDocDialogAttributes, out MergedDialogAttributes, out IgnoreDialogAttributes);
			
			string objType = "";
			string className = "";
			PwbUtilObj.GetPdmClassInformation(this._PdmClass, ref objType, ref className);
			
			if (this.IsStandardPart)
			{
				//ADD PART NUMBER ATTRIBUTE
				
				var StdPartPartNumberAttrName = this._PdmSessionInfoObj.GetStdPartAttr(objType);
				var StdPartPartNumberAttrValue = this._PdmSessionInfoObj.GetStdPartAttrValue(objType);
				
				// The indexer overwrites any value already present, so the standard part number
				// always wins over what the dialog preprocessing supplied.
				MergedDialogAttributes[StdPartPartNumberAttrName] = StdPartPartNumberAttrValue;
			} //end if (this.IsStandardPart)
			
			if (IgnoreDialogAttributes == false)
			{
				// add attributes from Part and Document dialog if provided -----------------------------------
				
				IDictionary<string,string> AttributesForPart;
				IDictionary<string,string> AttributesForCadDoc;
				// Mapped attributes are collected even when PsnNode is null; they then come back
				// as empty dictionaries.
				GetMappedAttributes(PsnNode, out AttributesForPart, out AttributesForCadDoc);
				
				if (objType == this.GetSessionInfo().GetArasBomObjectType())
				{

					if (PsnNode != null)
					{
						// Precedence for parts is as follows. First comes the CATIA part number,
						// then mapped CATIA attributes, but only where the key is not already set.
						// Last, non-null dialog values replace whatever is there.
						MergedDialogAttributes.Add(this.GetSessionInfo().GetBomPartNumberAttr(),PsnNode.CatiaPartNumber);
						
						foreach(KeyValuePair<string, string> PartAttr in AttributesForPart)
						{
							if (MergedDialogAttributes.ContainsKey(PartAttr.Key) == false)
							{
								MergedDialogAttributes.Add(PartAttr.Key, PartAttr.Value);
								this._Log.WriteLine("PdmNodeForSync.CreatePdmNode -> added mapped attribute (Part):'"+PartAttr.Key+"'/'"+PartAttr.Value+"'" );
							}
						} //end foreach
					}//end 	if (PsnNode != null)
					
					this._Log.WriteLine("PdmNodeForSync.CreatePdmNode -> using attributes from part creation dialog");
					//add attributes from Part dialog 
					if (PartDialogAttributes != null)
					{
						foreach (KeyValuePair<string,string> item in PartDialogAttributes)
						{
							string attrName = item.Key;
							string attrValue = item.Value;
							
							//check if attribute value is valid / not null ...
							if (attrValue != null)
							{
								// Remove and then Add lets a dialog value override a mapped or
								// preset value under the same key. Null dialog values never
								// override anything.
								if (MergedDialogAttributes.ContainsKey(attrName) == true)
								{
									MergedDialogAttributes.Remove(attrName);
								} //end if (..contains(attrName))
								MergedDialogAttributes.Add(attrName,attrValue);
							} //end if (attrValue != null)
						} //end foreach
					} //end if (PartDialogAttributes != null)
				} //end if (objType == "Part")
				else if (objType == this.GetSessionInfo().GetCatiaFileType())
				{
					if (PsnNode != null)
					{
						// The same precedence applies to CAD documents. The part number goes
						// first, then mapped file attributes only when absent, then dialog values
						// replace.
						MergedDialogAttributes.Add(this.GetSessionInfo().GetCadFilePartNumberAttr(),PsnNode.CatiaPartNumber);
						
						foreach(KeyValuePair<string, string> FileAttr in AttributesForCadDoc)
						{
							if (MergedDialogAttributes.ContainsKey(FileAttr.Key) == false)
							{
								MergedDialogAttributes.Add(FileAttr.Key, FileAttr.Value);
								this._Log.WriteLine("PdmNodeForSync.CreatePdmNode -> added mapped attribute (CAD doc): '"+FileAttr.Key+"'/'"+FileAttr.Value+"'" );
							}
						} //end foreach
						
						//check if archive related attributes may be set ...
						var archiveType = this.GetSessionInfo().IsCMIArchiveType(objType,className);
						// The archive root part number and content file name are only written for
						// archive-type documents, and only when the session info names a target
						// attribute for them.
						if (archiveType == true)
						{
							var archiveRootPartNumberSessionInfoAttr = "CatiaArchiveRootPartNumber";
							if (this.GetSessionInfo().SessionInfoContainsAttr(archiveRootPartNumberSessionInfoAttr) == true)
							{
								var archiveRootPartNumberAttr = this.GetSessionInfo().GetSessionInfoAttribute(archiveRootPartNumberSessionInfoAttr);
								MergedDialogAttributes.Add(archiveRootPartNumberAttr,PsnNode.CatiaArchiveRootPartNumber);
							} //end if (this.GetSessionInfo().SessionInfoContainsAttr(archiveRootPartNumberSessionInfoAttr) == true)
							
							var archiveContentFileNameSessionInfoAttr = "CatiaArchiveContentFileName";
							if (this.GetSessionInfo().SessionInfoContainsAttr(archiveContentFileNameSessionInfoAttr) == true)
							{
								var archiveContentFileNameAttr = this.GetSessionInfo().GetSessionInfoAttribute(archiveContentFileNameSessionInfoAttr);
								MergedDialogAttributes.Add(archiveContentFileNameAttr,PsnNode.CatiaArchiveContentFileName);
							} //end if (this.GetSessionInfo().SessionInfoContainsAttr(archiveContentFileNameSessionInfoAttr) == true)
						} //end if (archiveType == true)
					} //end if (PsnNode != null)
					
					this._Log.WriteLine("PdmNodeForSync.CreatePdmNode -> using attributes from document creation dialog");
					//add attributes from document dialog
					if (CadDocDialogAttributes != null)
					{
						foreach (KeyValuePair<string,string> item in CadDocDialogAttributes)
						{
							string attrName = item.Key;
							string attrValue = item.Value;
							
							//check if attribute value is valid / not null ...
							if (attrValue != null)
							{
								if (MergedDialogAttributes.ContainsKey(attrName) == true)
								{
									MergedDialogAttributes.Remove(attrName);
								} //end if (..contains(attrName))
								MergedDialogAttributes.Add(attrName,attrValue);
							} //end if (attrValue != null)
						} //end foreach
					} //end if (CadDocDialogAttributes != null)
				} //end if (objType == CatiaFileType)
			} //end if (IgnoreDialogAttributes == false)
			
			// The classification is only sent when the class is more specific than its object
			// type. For example, "/Part/Component" resolves to type "Part" and so gets the sub
			// class "Component" as classification, while a plain "Part" gets none.
			if (objType != this._PdmClass)
			{
				//add class attribute
				MergedDialogAttributes.Add("classification",new PdmNodeUtil().GetPdmSubClass(this._PdmClass));
			}
			
			if (MergedDialogAttributes != null)
			{
				foreach(KeyValuePair<string,string> item in MergedDialogAttributes)
				{
					this._Log.WriteLine("Attributes: '"+item.Key+"' / '"+item.Value+"'");
				}
			} //end if (MergedDialogAttributes != null)
					
			ArasUtil ArasUtilObj = new ArasUtil();
			Aras.IOM.Item NewItem = null;
			
			// The item is created with the fully merged attributes. CheckItem then stops
			// processing if creation failed, before anything is cached or reported.
			NewItem = ArasUtilObj.CreateItem(this._Innovator,this._PdmSessionInfoObj.GetTypeInfo(),this._PdmSessionInfoObj.GetCatiaFileType(),this._PdmSessionInfoObj.GetCatiaDocAuthoringTool(),objType,MergedDialogAttributes);
					
			ArasUtilObj.CheckItem(NewItem);
			XmlDocument ResponseFunctionXmlDoc 
				= this._ResponseFunctionXmlElement.OwnerDocument;
			
			this._ExistingPdmObject = new PdmObject(this._Innovator, this.GetSessionInfo(), ref NewItem, ref ResponseFunctionXmlDoc, ref Log);
			// The new item is locked straight after creation so that the rest of the sync can edit
			// it.
			this._ExistingPdmObject.Lock();
			
			this._ExistingPdmObject.CreateNewVersion = false;
			
			// The caller's list collects every object created in this run, both new items and new
			// generations.
			NewlyCreatedPdmObjs.Add(this._ExistingPdmObject);
			
			if (PsnNode != null)
			{
				RefCatiaFileNodeForSync RefCatiaFileNode = new RefCatiaFileNodeForSync(PsnNode,this,this._ResponseFunctionXmlElement);
				RefCatiaFileNodes.Add(RefCatiaFileNode);
			}
			
			var partPartNoAttrName = this._PdmSessionInfoObj.GetBomPartNumberAttr();
			var partNoAssigned = this._ExistingPdmObject.GetPdmAttrVal(partPartNoAttrName);
			this._UserMessages.Add(new UserMessage
				("Created '"+this._PdmClass+"' with name '"+partNoAssigned+"'"
				, MessageType.Information));
		
			// Setting the status string runs UpdatePdmKey, which may load the OBID from the
			// request element. The next line must therefore follow it, so that the key ends up as
			// the ID of the newly created item.
			PdmStatusString = "NEW_IN_TRANSACTION";
			this._PdmKey = this.GetPdmObject().InternalItem.getID();
		} //end public void CreatePdmNode
		
		//creates a new generation and, if a PSN node is given, a matching RefCatiaFileNodeForSync object
		public void CreateNewVersion(PsnNodeForSync PsnNode, ref List<PdmObject> NewlyCreatedPdmObjs, ref HashSet<RefCatiaFileNodeForSync> RefCatiaFileNodes, ref TempFileWriter Log, IDictionary<string, string> CadDocDialogAttributes)
		{
			this._Log.WriteLine("CreateNewVersion of '"+(PsnNode != null ? PsnNode.CatiaPartNumber : "")+"'");
			
			PdmObject PdmObj = this.GetPdmObject();
			Item PdmItem = PdmObj.InternalItem;
			// The new generation replaces the local object. The next lines change the new item,
			// not the old one.
			PdmObj = PdmObj.CreateNewGeneration(true);
			
			PdmItem = PdmObj.InternalItem;
			// The new generation starts without the previous native file and with version "0". The
			// update is applied and the object refreshed so that the cached object reflects those
			// values.
			PdmItem.setProperty("native_file","");
			PdmItem.setProperty("version","0");
			PdmItem = PdmItem.apply("update");
			new ArasUtil().CheckItem(PdmItem);
			PdmObj.Refresh();
			// The cache is swapped so that GetPdmObject and the key below refer to the new
			// generation.
			this.ReplacePdmObject(ref PdmObj);
						
			NewlyCreatedPdmObjs.Add(PdmObj);
			
			if (PsnNode != null)
			{
				RefCatiaFileNodeForSync RefCatiaFileNode = new RefCatiaFileNodeForSync(PsnNode,this,this._ResponseFunctionXmlElement);
				RefCatiaFileNodes.Add(RefCatiaFileNode);
			}
			
			var partPartNoAttrName = this._PdmSessionInfoObj.GetBomPartNumberAttr();
			var partNoAssigned = this._ExistingPdmObject.GetPdmAttrVal(partPartNoAttrName);
			
			this._UserMessages.Add(new UserMessage("Created new version for '"+this._PdmClass+"' with name '"+partNoAssigned+"'", MessageType.Information));
		
			// After this the key is the ID of the new generation, not the one of the item that was
			// versioned.
			this._PdmKey = this.GetPdmObject().InternalItem.getID();
		} //end public void CreateNewVersion
		
		//query document with tolerant retrieval configuration ...
		internal void QueryExistingStandardPart(PsnNodeForSync PsnNode, string PartNumber)
		{
			//determine part number attribute of PdmObjectType attribute of document
			//to query part with part number as identifier
			
			var bomPartNumberAttrName = this._PdmSessionInfoObj.GetBomPartNumberAttr();
			
			// The lookup uses the main object type, so sub-classed parts are found by part number
			// across the whole type.
			string objType ="";
			string className="";
			PdmNodeUtil PwbUtilObj = new PdmNodeUtil();
			PwbUtilObj.GetPdmClassInformation (this._PdmClass,ref objType, ref className);
			
			//tolerant retrieval
			Item toleItem = this._Innovator.newItem(objType,"get");
			toleItem.setProperty(bomPartNumberAttrName,PartNumber);
			// The part number is the only criterion. CheckItem fails when nothing matches, so the
			// standard part must already exist.
			Item ExistingItem = toleItem.apply();
			
			ArasUtil ArasUtilObj = new ArasUtil();
			ArasUtilObj.CheckItem(ExistingItem);
		
			XmlDocument ResponseFunctionXmlDoc 
				= this._ResponseFunctionXmlElement.OwnerDocument;
			
			this._ExistingPdmObject = new PdmObject(this._Innovator, this.GetSessionInfo(), ref ExistingItem, ref ResponseFunctionXmlDoc, ref this._Log);
			XmlElement ExistingPdmObject = this._ExistingPdmObject.GetXmlElement();
			// The found item is appended to the response so that the client receives its data
			// along with the status.
			this._ResponseFunctionXmlElement.AppendChild(ExistingPdmObject);
			// The status is set before the key, because UpdatePdmKey may load the request OBID.
			// The ID of the found item then overrides it.
			PdmStatusString = "NEW_IN_TRANSACTION";
			this._PdmKey = this._ExistingPdmObject.InternalItem.getID();
		} //end internal void QueryExistingStandardPart
		
		/// <summary>
		/// Takes the first CAD document linked to the given part that is not a drawing. It adopts
		/// that document as this node's object and appends both the document and the relation to
		/// the response.
		/// </summary>
		internal void ExpandExistingDocument(PdmNodeForSync PartPdmNode)
		{
			ICollection<PdmRelation> Relations = null;
			
			PdmTree PdmStructTreeObj 
				= new PdmTree(this._Innovator, this._PdmSessionInfoObj, PartPdmNode.GetPdmObject(), ref this._ResponseXmlDocument, ref this._Log); 
			
			string RelName = this._PdmSessionInfoObj.GetPartToCadDocRelation();
			string errorMsg = "";
			bool Status = PdmStructTreeObj.Expand(RelName,true,"", ref errorMsg);
			
			// If the expansion fails, nothing changes and the node keeps its previous object and
			// key.
			if (Status == true)
			{
				Relations = PdmStructTreeObj.GetRelations();
				
				//filter for CA document (i.e. CATDrawing is excluded) !
				string drwObjectType = this._PdmSessionInfoObj.GetSessionInfoDictionary()["CATDrawingType"];
				
				foreach (PdmRelation Rel in Relations)
				{
					PdmObject TargetPdmObj = Rel.GetTargetPdmObject();
					string TargetPdmObjClass = TargetPdmObj.GetPdmClass();
					
					if (TargetPdmObjClass != drwObjectType)
					{
						XmlElement PdmObjXmlElement 
							= TargetPdmObj.GetXmlElement();
						this._ResponseFunctionXmlElement.AppendChild(PdmObjXmlElement);
						this._ExistingPdmObject = TargetPdmObj; 
						
						PdmStatusString = "NEW_IN_TRANSACTION";
						this._PdmKey = this._ExistingPdmObject.InternalItem.getID();
						
						XmlElement PdmRelXmlElement = Rel.GetXmlElement();
						this._ResponseFunctionXmlElement.AppendChild(PdmRelXmlElement);
						
						// Only the first matching document is used. Any further linked documents
						// are ignored.
						break;
					} //end if (TargetPdmObjClass != drwObjectType)
				} //end foreach (PdmRelation Rel in Relations)
			} //end if (Status == true)
		} //end internal void ExpandExistingDocument
		#endregion public methods
		
		#region private methods
		/// <summary>
		/// The status, class and info are always written. The pdmNode child with class and key is
		/// only added when _PdmKey is not null.
		/// </summary>
		public XmlElement GetResponseXmlElement()
		{
			XmlDocument ResponseXmlDoc 
				= this._ResponseXmlDocument;
			XmlElement respPdmXmlEl = ResponseXmlDoc.CreateElement(this._XmlTag);
			
			respPdmXmlEl.SetAttribute("pdmStatus",this._PdmStatusString);
			respPdmXmlEl.SetAttribute("pdmClass",this._PdmClass);
			respPdmXmlEl.SetAttribute("pdmInfo",this._PdmInfo);
			
			if (this._PdmKey != null)
			{
				XmlElement pdmNodeXmlEl = ResponseXmlDoc.CreateElement("pdmNode");
				respPdmXmlEl.AppendChild(pdmNodeXmlEl);
				AddPdmAttribute(this.GetSessionInfo().GetSessionInfoDictionary()["classAttribute"],this._PdmClass,ref pdmNodeXmlEl);
				
				string PdmKey = this._PdmKey;
				
				// An empty key falls back to the ID of the wrapped node's item, when one exists.
				if (string.IsNullOrEmpty(PdmKey) == true && this._PdmNode != null)
				{
					if (this._PdmNode.InternalItem != null)
					{
						PdmKey = this._PdmNode.InternalItem.getID();
					}
				} //end if (string.IsNullOrEmpty(this._PdmKey)
				
				AddPdmAttribute(this.GetSessionInfo().GetSessionInfoDictionary()["keyAttribute"],PdmKey,
					ref pdmNodeXmlEl);
			} //end if (this._PdmKey != null)
			
			return respPdmXmlEl;
		} //end internal XmlElement GetResponseXmlElement

		/// <summary>
		/// Both dictionaries are always returned non-null. Any exception is only logged, so the
		/// caller may get partially filled dictionaries.
		/// </summary>
		public void GetMappedAttributes(PsnNodeForSync PsnNode, out IDictionary<string,string> AttributesForPart, out IDictionary<string,string> AttributesForCadDoc)
		{
			AttributesForPart = new Dictionary<string,string>();
			AttributesForCadDoc = new Dictionary<string,string>();

			try
			{
				if (PsnNode == null)
				{
					this._Log.WriteLine("PdmNodeForSync.GetMappedAttributes -> PsnNode == null -> returning");
					return;
				}
				
				//CATIA Definition
				{
					//check corresponding session info attribute
					var sessionInfoAttr = "CatiaDefinition";
					if (this.GetSessionInfo().SessionInfoContainsAttr(sessionInfoAttr) == true)
					{
						//check direction !
						var updateDirection = this.GetSessionInfo().GetAttrUpdateDirection(sessionInfoAttr);
						//attribute value must be set to part node for any update direction other than "PdmToCad" !
						if (updateDirection != "PdmToCad")
						{
							var mappedAttr = this.GetSessionInfo().GetMappedAttrName(sessionInfoAttr);
							var referencedType = this.GetSessionInfo().GetReferencedType(sessionInfoAttr);
							AddToAttrDictionary(mappedAttr,PsnNode.CatiaDefinition,referencedType,ref AttributesForPart,ref AttributesForCadDoc);
						}
					} //end if (this.GetSessionInfo().SessionInfoContainsAttr(sessionInfoAttr) == true)
				}
				
				//CATIA Nomenclature
				{
					var sessionInfoAttr = "CatiaNomenclature";
					if (this.GetSessionInfo().SessionInfoContainsAttr(sessionInfoAttr) == true)
					{
						//check direction !
						var updateDirection = this.GetSessionInfo().GetAttrUpdateDirection(sessionInfoAttr);
						//attribute value must be set to part node for any update direction other than "PdmToCad" !
						if (updateDirection != "PdmToCad")
						{
							var mappedAttr = this.GetSessionInfo().GetMappedAttrName(sessionInfoAttr);
							var referencedType = this.GetSessionInfo().GetReferencedType(sessionInfoAttr);
							AddToAttrDictionary(mappedAttr,PsnNode.CatiaNomenclature,referencedType,ref AttributesForPart,ref AttributesForCadDoc);
						}
					} //end if (this.GetSessionInfo().SessionInfoContainsAttr(sessionInfoAttr) == true)
				}
				
				//CATIA DescriptionReference
				{
					var sessionInfoAttr = "CatiaDescriptionReference";
					if (this.GetSessionInfo().SessionInfoContainsAttr(sessionInfoAttr) == true)
					{
						//check direction !
						var updateDirection = this.GetSessionInfo().GetAttrUpdateDirection(sessionInfoAttr);
						//attribute value must be set to part node for any update direction other than "PdmToCad" !
						if (updateDirection != "PdmToCad")
						{
							var mappedAttr = this.GetSessionInfo().GetMappedAttrName(sessionInfoAttr);
							var referencedType = this.GetSessionInfo().GetReferencedType(sessionInfoAttr);
							AddToAttrDictionary(mappedAttr,PsnNode.CatiaDescriptionReference,referencedType,ref AttributesForPart,ref AttributesForCadDoc);
						}
					} //end if (this.GetSessionInfo().SessionInfoContainsAttr(sessionInfoAttr) == true)
				}
				
				//CATIA Revision
				{
					var sessionInfoAttr = "CatiaRevision";
					if (this.GetSessionInfo().SessionInfoContainsAttr(sessionInfoAttr) == true)
					{
						//check direction !
						var updateDirection = this.GetSessionInfo().GetAttrUpdateDirection(sessionInfoAttr);
						//attribute value must be set to part node for any update direction other than "PdmToCad" !
						if (updateDirection != "PdmToCad")
						{
							var mappedAttr = this.GetSessionInfo().GetMappedAttrName(sessionInfoAttr);
							var referencedType = this.GetSessionInfo().GetReferencedType(sessionInfoAttr);
							AddToAttrDictionary(mappedAttr,PsnNode.CatiaRevision,referencedType,ref AttributesForPart,ref AttributesForCadDoc);
						}
					} //end if (this.GetSessionInfo().SessionInfoContainsAttr(sessionInfoAttr) == true)
				}
				
				//iterate through CATIA User Defined Property (UDPs)
				if (this.GetSessionInfo().SessionInfoContainsAttr("CatiaUDPNames") == true)
				{
					// The names are comma-separated. For example, "A,B" gives two UDPs that pair
					// by index with the display names.
					var udpNames = GetSessionInfo().GetSessionInfoAttribute("CatiaUDPNames").Split(new char[]{','});
					
					var displayNames = new string[udpNames.Length];
					
					// Without display names no UDP is mapped. The values are looked up on the PSN
					// node by UDP name, the key under which the PSN node stores them.
					if (GetSessionInfo().SessionInfoContainsAttr("CatiaUDPDisplayNames") == true)
					{
						displayNames = GetSessionInfo().GetSessionInfoAttribute("CatiaUDPDisplayNames").Split(new char[]{','});
						for (int i = 0; i< udpNames.Length; i++)
						{
							var udpName = udpNames[i];
							var displayName = displayNames[i];
							
							//check direction !
							var updateDirection = this.GetSessionInfo().GetAttrUpdateDirection(udpName);
							//attribute value must be set to part node for any update direction other than "PdmToCad" !
							if (updateDirection != "PdmToCad")
							{
								if (PsnNode.UserDefCatiaAttrs.ContainsKey(udpName) == true)
								{
									var referencedType = this.GetSessionInfo().GetReferencedType(udpName);
									AddToAttrDictionary(udpName,PsnNode.UserDefCatiaAttrs[udpName],referencedType,ref AttributesForPart, ref AttributesForCadDoc);
								} //end if (PsnNode.UserDefCatiaAttrs.ContainsKey(udpName) == true)
							} //end if (updateDirection != "PdmToCad")
						} //end for (int i = 0; i< udpNames.Length; i++)
					} //end if (GetSessionInfo().SessionInfoContainsAttr("CatiaUDPDisplayNames") == true)
				} //end if (this.GetSessionInfo().SessionInfoContainsAttr("CatiaUDPNames") == true)
			} //end try
			catch (Exception ex)
			{
				this._Log.WriteLine("PdmNodeForSync.GetMappedAttributes -> '"+ex.Message+"'" );
			} //end catch

			return;
		} //end public void GetMappedAttributes
		#endregion private methods
		
		#region utility methods
		/// <summary>
		/// The first value for a name wins, and duplicates are only logged. Every referenced type
		/// other than "Part" goes into the CAD document dictionary.
		/// </summary>
		private void AddToAttrDictionary (string AttrName, string AttrValue, string ReferencedType, ref IDictionary<string,string> AttributesForPart, ref IDictionary<string,string> AttributesForCadDoc)
		{
			this._Log.WriteLine("StructurePsnNodeForSync.AddToAttrDictionary -> '"+AttrName+"'/'"+AttrValue+"' - '"+ReferencedType+"'" );
			if (ReferencedType == "Part")
			{
				if (AttributesForPart.ContainsKey(AttrName) == false)
				{
					AttributesForPart.Add(AttrName,AttrValue);
				}
				else
				{
					this._Log.WriteLine("StructurePsnNodeForSync.AddToAttrDictionary (Part) -> '"+AttrName+"' was already added, ignoring it" );
				}
				
			} //end if (..)
			else //assume ReferencedType == "File"
			{
				if (AttributesForCadDoc.ContainsKey(AttrName) == false)
				{
					AttributesForCadDoc.Add(AttrName,AttrValue);
				}
				else
				{
					this._Log.WriteLine("StructurePsnNodeForSync.AddToAttrDictionary (File) -> '"+AttrName+"' was already added, ignoring it" );
				}
			} //end if (..)
		} //end private void AddToAttrDictionary
		
		private void UpdatePdmStatusEnum()
		{
			switch (this._PdmStatusString)
			{
				case "NOT_IN_PDM":
				{
					this._PdmStatus = PdmStatus.NOT_IN_PDM;
					break;
				} //end case "NOT_IN_PDM"
				
				case "NEW_IN_TRANSACTION":
				{
					this._PdmStatus = PdmStatus.NEW_IN_TRANSACTION;
					// Statuses that refer to PDM objects reload the key. NOT_IN_PDM leaves the key
					// as it is.
					this.UpdatePdmKey();
					break;
				} //end case "NEW_IN_TRANSACTION"
				
				case "EXISTING":
				{
					this._PdmStatus = PdmStatus.EXISTING;
					this.UpdatePdmKey();
					break;
				} //end case "EXISTING"
				
				case "TO_BE_DELETED":
				{
					this._PdmStatus = PdmStatus.TO_BE_DELETED;
					this.UpdatePdmKey();
					break;
				} //end case "TO_BE_DELETED":
				
				case "TO_BE_MOVED":
				{
					this._PdmStatus = PdmStatus.TO_BE_MOVED;
					this.UpdatePdmKey();
					break;
				} //end case "TO_BE_MOVED"
				
				default:
				{
					throw new ApplicationException("PdmNodeForSync.UpdatePdmStatusEnum -> _PdmStatusString has invalid value '"+this._PdmStatusString+"'");
				} //end case "default"
			} //end switch (this._PdmStatusString)
		} //end private void UpdatePdmStatusEnum()
		
		private void UpdatePdmStatusString()
		{
			switch (this._PdmStatus)
			{
				case PdmStatus.NOT_IN_PDM:
				{
					this._PdmStatusString = "NOT_IN_PDM";
					break;
				} //end case PdmStatus.NOT_IN_PDM:
				
				case PdmStatus.NEW_IN_TRANSACTION:
				{
					this._PdmStatusString = "NEW_IN_TRANSACTION";
					this.UpdatePdmKey();
					break;
				} //end case PdmStatus.NEW_IN_TRANSACTION:
				
				case PdmStatus.EXISTING:
				{
					this._PdmStatusString = "EXISTING";
					this.UpdatePdmKey();
					break;
				} //end case PdmStatus.EXISTING:
				
				default:
				{
					throw new ApplicationException("PdmNodeForSync.UpdatePdmStatusString -> _PdmStatusString has invalid value '"+this._PdmStatusString+"'");
				} //end case default 
			} //end switch (this._PdmStatus)
		} //end private void UpdatePdmStatusString()
		
		/// <summary>
		/// When there is a request element, its OBID always wins over the item ID of the wrapped
		/// node. Without either, it throws.
		/// </summary>
		private void UpdatePdmKey()
		{
			if (this._RequestNodeXmlElement != null)
			{
				XmlUtil PwbUtilObj = new XmlUtil();
				
				string pdmKeyXPath = "pdmNode/a[@name=\"OBID\"]";
				
				this._PdmKey = PwbUtilObj.GetNodeValueByXPath(this._RequestNodeXmlElement,pdmKeyXPath);
			} //end if (this._RequestNodeXmlElement != null)
			else
			if (this._PdmNode != null)
			{
				this._PdmKey = this._PdmNode.InternalItem.getID();
			} //end else if (this._PdmNode != null)
			else
			{
				throw new ApplicationException("PdmNodeForSync.UpdatePdmKey -> _PdmNode == null !");
			} //end else
				
		} //end private void UpdatePdmKey()
		#endregion utility methods
	} //end internal class PdmNodeForSync
	
	//Refers to file object (CAD) within PdmHierarchy
	internal class RefCatiaFileNodeForSync
	{
		private PsnNodeForSync _PsnNode;
		private PdmNodeForSync _CorrespondingPdmNode;
		private XmlElement _ResponseFunctionXmlElement;
		
		//constructor
		public RefCatiaFileNodeForSync(PsnNodeForSync PsnNode, PdmNodeForSync CorrespondingPdmNode, XmlElement ResponseFunctionXmlElement)
		{
			this._PsnNode = PsnNode;
			this._CorrespondingPdmNode = CorrespondingPdmNode;
			this._ResponseFunctionXmlElement = ResponseFunctionXmlElement;
		} //end public RefCatiaFileNodeForSync
		
		public string PdmKey
		{
			get
			{
				// Fails loudly instead of returning null, so the reference is only valid after the
				// PDM node has been created or resolved.
				if (this._CorrespondingPdmNode.PdmKey == null)
				{
					throw new ApplicationException("RefCatiaFileNodeForSync.PdmKey -> PdmKey == null !");
				} //end if (this._CorrespondingPdmNode.PdmKey == null)
				
				return this._CorrespondingPdmNode.PdmKey;
			} //end get
		} //end public string PdmKey
		
		public XmlElement GetResponseXmlElement()
		{
			XmlDocument ResponseFunctionXmlDoc 
				= this._ResponseFunctionXmlElement.OwnerDocument;
			XmlElement respRefCatiaFileEl = ResponseFunctionXmlDoc.CreateElement("refCatiaFileNodeForSync");

			if (this._PsnNode != null)
			{
				XmlElement respPsnEl = this._PsnNode.GetResponseXmlElement();
				
				respRefCatiaFileEl.AppendChild(respPsnEl);
			} //end if (this._PsnNode != null)

			// This changes the tag on the shared PDM node itself, so any later response built from
			// that node is also tagged "filePdmObj".
			this._CorrespondingPdmNode.XmlTag = "filePdmObj";
			XmlElement respPdmEl = this._CorrespondingPdmNode.GetResponseXmlElement();
			respRefCatiaFileEl.AppendChild(respPdmEl);
							
			return respRefCatiaFileEl;
		} //end internal XmlElement GetResponseXmlElement
	} //end class RefCatiaFileNodeForSync
} //end namespace PwbServerAddin.PdmActions
