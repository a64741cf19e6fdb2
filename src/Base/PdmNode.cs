using System;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using PwbArasCommon;

namespace PwbServerAddin.Base
{
	internal abstract class PdmNode
	{
		/// <summary> A reference to the aras innovator object </summary>
		protected Aras.IOM.Innovator _Innovator = null;
		
		/// <summary> A reference to the session information object </summary>
		protected PdmSessionInfo _PdmSessionInfo = null;
		
		/// <summary> A reference to the xml document </summary>
		protected XmlDocument _ResponseXmlDoc = null;
		
		/// <summary> A reference to the root xml element of the node </summary>
		protected XmlElement _ResponseDocRootXmlElementOfNode = null;
		
		/// <summary> A reference to the xml element PwbInfo </summary>
		protected XmlElement _PwbInfoXmlElement = null;

		/// <summary> A reference to the log object </summary>
		protected TempFileWriter _Log = null;

		/// <summary> The main element for the specific module, i.e. PwbDocument or PwbPart </summary>
		protected string _MainXmlTag = null;
		
		/// <summary> A hashtable containing the PDM attributes of the module </summary>
		protected Hashtable _PdmAttrHashtable = null;

		/// <summary> A hashtable containing all PwbInfo attributes of the module </summary>
		protected Hashtable _PwbInfoAttrHashtable = null;

		/// <summary> The PdmMainClass of the object </summary>
		protected string _PdmMainClass = string.Empty;
		
		/// <summary> The PdmSubClass of the object </summary>
		protected string _PdmSubClass = string.Empty;
		
		/// <summary> The PdmClassInfo of the object </summary>
		protected string _PdmClassInfo = string.Empty;

		/// <summary> Local xml util object </summary>
		protected static XmlUtil _XmlUtilObj = new XmlUtil();
		
		/// <summary> Local aras util object </summary>
		protected static ArasUtil _ArasUtilObj = new ArasUtil();

		/// <summary> Local expand util object </summary>
		protected static ExpandUtil _ExpandUtilObj = new ExpandUtil();

		/// <summary> Local pdm node util object </summary>
		protected static PdmNodeUtil _PdmNodeUtilObj = new PdmNodeUtil();

		private string _PwbSupersedes = null;

		/// <summary> The item wrapped by this node </summary>
		private Aras.IOM.Item _Item = null;

		/// <summary> Tells if the data of the item is loaded </summary>
		protected bool _IsDataLoaded = false;

		/// <summary> Tells if the item is locked by another user </summary>
		protected bool _IsLockedByAnotherUser = false;

		/// <summary>
		/// As the name says, concrete PdmNodes must implement a Delete method.
		/// Even being a Remover, may be this method is name as Remove, because Remove semantic in some
		/// cases could be different from Aras item's deletion (the internal Item).
		/// </summary>
		/// <returns>If needed by Aras, the Innovator's object resulting from item deletion can be returned.</returns>
		public abstract Aras.IOM.Item Delete();

		/// <summary>
		/// Updates the attributes of the wrapped item. UpdateAttributes implementation must to invoke
		/// PdmNode's UpdateAttributes on the InternalItem to perform basic attribute updating.
		/// </summary>
		/// <param name="Attributes">A dictionary containing attributes and its values.</param>
		/// <param name="Result"></param>
		/// <param name="AttrsChanged"></param>
		/// <returns>The modified PdmNode</returns>
		public abstract PdmNode UpdateAttributes(IDictionary<string, string> Attributes, out Aras.IOM.Item Result, out List<string> AttrsChanged);

		/// <summary>
		/// As the name says, this method must to report if current PdmNode is a Relationship as related
		/// items, or if it is a typical item (i.e. CommandFile) plus the attached file.
		/// </summary>
		/// <returns>True if the item is a relationship.</returns>
		public abstract bool IsRelation();

		public abstract bool IsStandardPart();

		// ------------------------------------------
		// Class PdmNode manages interaction with ECM (Windchill) via generic XML Processing
		// These methods are overriden in subclass PdmDoc and PdmPart to modify specific XMLs
		// Public abstract methods, to be implemented for individual types
		// ------------------------------------------
		protected abstract void InitXml();

		/// <summary>
		/// Implementation must add specific attributes to the XML
		/// using calls to AddPdmAttribute(name, value).
		/// </summary>
		protected abstract void AddSpecificAttributes();
		
		/// <summary>
		/// Implementation must add specific attributes of PwbInfo to the xml.
		/// using calls to AddPwbInfoAttribute(name, value).
		/// </summary>
		protected abstract void AddSpecificPwbInfoAttributes();
		
		// ------------------------------------------
		// Public methods
		// ------------------------------------------
		/// <summary>
		/// Constructor for the generic PdmNode.
		/// Just used by PdmSessionInfo.
		/// </summary>
		/// <param name="ResponseXmlDoc">The response xml</param>
		public PdmNode(ref XmlDocument ResponseXmlDoc)
		{
			_ResponseXmlDoc = ResponseXmlDoc;
			_PdmAttrHashtable = new Hashtable();
			_PwbInfoAttrHashtable = new Hashtable();
			// InitXml is abstract and called from the constructor. Subclass overrides therefore
			// run before the subclass's own constructor body.
			InitXml();
		}

		/// <summary>
		/// Constructor for the PdmNode
		/// </summary>
		/// <param name="InnovatorObj">The aras innovator object</param>
		/// <param name="PdmSessionInfoObj">The session information object</param>
		/// <param name="ItemObj">A reference to the PDM item to represent by this module</param>
		/// <param name="ResponseXmlDoc">A reference to the xml representation of the module</param>
		/// <param name="Log">A reference to the log file</param>
		public PdmNode(Aras.IOM.Innovator	InnovatorObj,
					   PdmSessionInfo		PdmSessionInfoObj,
					   ref Aras.IOM.Item	ItemObj,
					   ref XmlDocument		ResponseXmlDoc,
					   ref TempFileWriter	Log)
		{
			_Innovator = InnovatorObj;
			_PdmSessionInfo = PdmSessionInfoObj;
			// The item is checked before any field is set, so a bad item stops construction before
			// InitXml runs.
			_ArasUtilObj.CheckItem(ItemObj, "PdmNode.PdmNode(2) -> ItemObj");
			_Item = ItemObj;
			_ResponseXmlDoc = ResponseXmlDoc;
			_Log = Log;
			_PdmAttrHashtable = new Hashtable();
			_PwbInfoAttrHashtable = new Hashtable();
			InitXml();
		}

		/// <summary>
		/// Clears PDM attributes, PwbInfo attributes and the xml
		/// </summary>
		protected void Clear()
		{
			_PdmAttrHashtable.Clear();
			_PwbInfoAttrHashtable.Clear();
			_ResponseDocRootXmlElementOfNode.RemoveAll();
			_PwbInfoXmlElement = null;
		}

		/// <summary>
		/// Locks the underlying item.
		/// </summary>
		/// <returns>The locked item.</returns>
		public virtual Aras.IOM.Item BasicLock()
		{
			// LockItem may return a new item, so the reply replaces _Item before it is checked.
			_Item = _ArasUtilObj.LockItem(_Innovator, _Item);
			_ArasUtilObj.CheckItem(_Item);
			return _Item;
		}

		/// <summary>
		/// Unlocks the underlying item.
		/// </summary>
		/// <returns>The unlocked item.</returns>
		public virtual Aras.IOM.Item BasicUnlock()
		{
			_Item = _ArasUtilObj.UnlockItem(_Innovator, _Item);
			_ArasUtilObj.CheckItem(_Item);
			return _Item;
		}

		/// <summary>
		/// The item wrapped by this PdmNode.
		/// </summary>
		public Aras.IOM.Item InternalItem
		{
			get
			{
				return _Item;
			}
		}

		/// <summary>
		/// Gets a value indicating if this item is locked by other user rather than the PWB user.
		/// </summary>
		public bool IsLockedByAnotherUser
		{
			get
			{
				// The lock flag is set only while the XML is being built, so the build has to run
				// first.
				PrepareXml();
				return _IsLockedByAnotherUser;
			}
		}

		/// <summary>
		/// Allows the set of the loaded item.
		/// </summary>
		/// <param name="LoadedItem">An item loaded by other object than this PdmNode.</param>
		public void SetLoadData(Aras.IOM.Item LoadedItem)
		{
			_Item = LoadedItem;
			_ArasUtilObj.CheckItem(_Item);
			_IsDataLoaded = true;
		}

		/// <summary>
		/// Get or sets the item this object represents supersedes the reference in the getter.
		/// </summary>
		public string PwbSupersedes
		{
			get
			{
				return _PwbSupersedes;
			}
			set
			{
				// A null value removes the PwbInfo entry, and any other value sets it.
				if (value != null)
				{
					UpdatePwbInfoAttribute("PwbSupersedes", value);
				}
				else
				{
					RemovePwbInfoAttribute("PwbSupersedes");
				}

				_PwbSupersedes = value;
			}
		}

		/// <summary>
		/// Creates a new Relationship object between the existing item (left, or source item)
		/// and the new one (the redundant, or right, or destinity item).
		/// </summary>
		/// <param name="RightItem">The related item.</param>
		/// <param name="PdmClass">Type of relation to create.</param>
		/// <param name="Attributes">Attributes of the new relationship.</param>
		/// <param name="IsNewVersion">If the new relation exists with a new version or not.</param>
		/// <returns>The item create by Aras.</returns>
		public Aras.IOM.Item CreateRelation(Aras.IOM.Item RightItem,
			                                string PdmClass, 
											IDictionary<string, string> Attributes,
											ArasUtil.Versioning IsNewVersion)
		{
			// Relations of the CATIA document-structure class get the session's sub class as their
			// classification, unless the caller already set one. A null dictionary is replaced so
			// the entry can be added.
			if (PdmClass == _PdmSessionInfo.GetCatiaDocStructMainClass())
			{
				if (null == Attributes)
				{
					Attributes = new Dictionary<string, string>();
				}

				if (!Attributes.ContainsKey("classification"))
				{
					Attributes.Add("classification", _PdmSessionInfo.GetCatiaDocStructSubClass());
				}
			}

			// _Item is passed by ref and may be replaced by the call. The loaded flag is cleared
			// so the next XML build reloads the data.
			Aras.IOM.Item result = _ArasUtilObj.CreateRelation(_Innovator, ref _Item, RightItem, PdmClass, Attributes, IsNewVersion);
			_ArasUtilObj.CheckItem(result);
			_IsDataLoaded = false;
			return result;
		}

		/// <summary>
		/// Delete an existing relation for current item.
		/// </summary>
		/// <param name="RelationId">Identifier of relation in Aras.</param>
		/// <param name="RelationType">Type of relation to delete.</param>
		/// <param name="IsNewVersion">Tells if the relation to delete must be new versioned or not.</param>
		/// <returns>Aras response from update, maybe containning the relative id.</returns>
		public Aras.IOM.Item DeleteRelation(string RelationId, string RelationType, ArasUtil.Versioning IsNewVersion)
		{
			Aras.IOM.Item result = _ArasUtilObj.DeleteRelation(_Innovator, ref _Item, RelationId, RelationType, IsNewVersion);
			_ArasUtilObj.CheckItem(result);
			_IsDataLoaded = false;
			return result;
		}

		/// <summary>
		/// Given the input Attributes dictionary return only changes with release Item values.
		/// </summary>
		/// <param name="Attributes">An attribute dictionary to compare to the refreshed values of the Item.</param>
		/// <returns>The attributes and values that changed after refresh.</returns>
		public IDictionary<string, string> GetChangedAttributes(IDictionary<string, string> Attributes)
		{
			// A fresh server read with select * is used, so the comparison sees the stored values
			// and not the cached item.
			Aras.IOM.Item query = _Innovator.newItem(InternalItem.getType(), "get");
			query.setID(InternalItem.getID());
			query.setAttribute("select", "*");
			Aras.IOM.Item RefreshResult = query.apply();
			_ArasUtilObj.CheckItem(RefreshResult, "PdmNode.GetChangedAttributes -> RefreshResult");

			IDictionary<string, string> ChangedAttributes = new Dictionary<string, string>();
			foreach (KeyValuePair<string, string> item in Attributes)
			{
				string releasedValue = RefreshResult.getProperty(item.Key);
				// This is an ordinal string comparison. A property that is missing on the server
				// reads as null, so it counts as changed unless the input value is also null.
				if (releasedValue != item.Value)
				{
					ChangedAttributes.Add(item);
				}
				else
				{
					_Log.WriteLine("PdmNode.GetChangedAttributes: Ignored attribute [" + 
						item.Key + "] with value [" + item.Value + "]");
				}
			}

			return ChangedAttributes;
		}

		/// <summary>
		/// Check if attribute of item tell if it is released or not
		/// </summary>
		/// <returns>True if the item of this object is released</returns>
		public bool IsReleased()
		{
			string isReleased = InternalItem.getProperty("is_released");
			// Only the exact value "1" counts as released. A null or any other value counts as not
			// released.
			return isReleased == "1";
		}
		
		// ------------------------------------------
		// Protected methods
		// ------------------------------------------
		/// <summary>
		/// Create an XML tree for the item and all of its attributes
		/// </summary>
		protected void BuildPwbXmlDomStructure()
		{
			if (null == _Item)
			{
				Log("PdmNode.BuildPwbXmlDomStructure -> _Item == null !");
				return;
			}
			
			if (_Item.isError())
			{
				Log("PdmNode.BuildPwbXmlDomStructure -> _Item.isError() !");
				return;
			}
			
			// Clear empties both hashtables and the node element. It is required because
			// AddPdmAttribute uses Hashtable.Add, which throws on a key already present from an
			// earlier build.
			Clear();
			// Add all properties of the item to the response xml as pdm attributes
			XmlElement itemXmlElement = InternalItem.node;
			// Each child element of the item becomes a PDM attribute. A non-empty keyed_name is
			// preferred over the inner text, so references show their readable name rather than an
			// id.
			if (itemXmlElement != null)
			{
				XmlNodeList nodeList = itemXmlElement.ChildNodes;
				foreach (XmlElement item in nodeList)
				{
					string name = item.Name;
					string itemValue;
					XmlNode kv = item.Attributes.GetNamedItem("keyed_name");
					if (kv != null && !string.IsNullOrEmpty(kv.Value))
					{
						itemValue = kv.Value;
					} 
					else
					{
						itemValue = item.InnerText;
					}
					
					AddPdmAttribute(name, itemValue);
				}
			}
			else
			{
				_Log.WriteLine("PdmNode.BuildPwbXmlDomStructure -> ItemXmlElement == null -> can not add PDM attributes !");
			}
			
			// Add the two essential PDM attribute, key and class
			AddPdmAttribute(GetSessionInfoObj().GetSessionInfoDictionary()["keyAttribute"],
				InternalItem.getID());
							
			AddPdmAttribute(GetSessionInfoObj().GetSessionInfoDictionary()["classAttribute"],
				GetPdmClass());

			AddSpecificAttributes();
			
			// Add all the important stuff such as PwbCheckedOut, PwbHasVesion, PwbKey, etc for PwbInfo
			AddPwbInfoAttribute("PwbKey", InternalItem.getID());
			AddPwbInfoAttribute("PwbClass", GetPdmClass());

			int lockStatus = InternalItem.getLockStatus();
			// Lock status 0 means unlocked, 1 means locked by the current user and 2 means locked
			// by someone else. Edit and check-in start as allowed only at 1, and check-out only at
			// 0.
			_IsLockedByAnotherUser = (lockStatus == 2);
			bool allowUpdate = (lockStatus == 1);
			bool allowCheckIn = (lockStatus == 1);
			bool allowCheckOut = (lockStatus == 0);

			// The locker is looked up only when the item is locked. At status 1 the current user's
			// id is used, and at status 2 the item's locked_by_id property is used. The reply then
			// reports the locker's login_name.
			if (lockStatus != 0)
			{
				string lockedById;
				if (lockStatus == 1)
				{
					lockedById = _Innovator.getUserID();
				}
				else
				{
					lockedById = InternalItem.getProperty("locked_by_id");
				}
				
				Aras.IOM.Item lockedByUser = _PdmSessionInfo.GetUserById(lockedById);
				string lockedByLoginName = lockedByUser.getProperty("login_name");
				AddPwbInfoAttribute("PwbIsCheckedOutBy", lockedByLoginName);
			}

			// A standard part may be edited or checked out only by a standard part admin. Check-in
			// is not affected by this rule.
			if (IsStandardPart() && !_PdmSessionInfo.IsUserStandardPartAdmin())
			{
				allowUpdate = false;
				allowCheckOut = false;
			}

			// A released item cannot be edited or checked out unless it is a relation. This runs
			// after the lock flags, so it can only turn permissions off.
			if (IsReleased() && !IsRelation())
			{
				allowUpdate = false;
				allowCheckOut = false;
			}

			AddPwbInfoAttribute("PwbIsEditAllowed", allowUpdate.ToString().ToLower());
			AddPwbInfoAttribute("PwbIsCheckInAllowed", allowCheckIn.ToString().ToLower());

			bool allowCheckOutDone = false;
			
			// Check if somebody else has checked in a new version of this object

			// When enabling BOM part structure, the pdmnode is re-initialized and this code
			// when executed will initialize all files once again. This is somewhat slow.
			// The idea is this: if BOM swapping is enabled, then the we don't care about revisions
			// because we will replace other versions with the revision we have locked. If this is an
			// disabled, then we need to check for revisions!
			if (!GetSessionInfoObj().UseBomPartStructure() && GetPdmMainClass() == GetSessionInfoObj().GetCatiaFileType())
			{
				string Has_Version = "";
				string Has_Latest_Version = "";
				
				// Retrieve our current version and the latest version of this object in PDM
				_ArasUtilObj.GetItemGenerationInfo(_Innovator, InternalItem, ref Has_Version, ref Has_Latest_Version);
				AddPwbInfoAttribute("PwbHasVersion", Has_Version);

				// If different we have a new version and has to be checked out to
				// get the same version in our workspace
				if (Has_Version != Has_Latest_Version)
				{
					AddPwbInfoAttribute("PwbHasLatestVersion", Has_Latest_Version);
					// user cannot overwrite newer versions...
					AddPwbInfoAttribute("PwbIsCheckOutAllowed", false.ToString().ToLower());
					allowCheckOutDone = true;
				}
			}
			
			// Need to check out to perform the check in later
			if (!allowCheckOutDone)
			{
				AddPwbInfoAttribute("PwbIsCheckOutAllowed", allowCheckOut.ToString().ToLower());
			}
					
			// Indicates if admin is permitted to edit the cmp relations of an item
			AddPwbInfoAttribute("PwbIsUpdateSubCmpRelsAllowed", allowUpdate.ToString().ToLower());
					
			// The PwbSupersedes setter already added an entry, but Clear at the start of this
			// method removed it. It is added again here so it survives the rebuild.
			if (PwbSupersedes != null)
			{
				AddPwbInfoAttribute("PwbSupersedes", PwbSupersedes);
			}

			AddSpecificPwbInfoAttributes();
		}

		/// <summary>
		/// Output all attributes of an item in a human readable format
		/// Use to read attributes that are not influenced by 'select'!
		/// </summary>
		public void PrintItemAttributes()
		{
			if (null == _Item)
			{
				Log("PdmNode.PrintItemAttribtes -> _Item == null !");
				return;
			}
			
			if (_Item.isError())
			{
				Log("PdmNode.PrintItemAttribtes -> _Item.isError() !");
				return;
			}

			XmlElement itemXmlElement = InternalItem.node;
			if (null == itemXmlElement)
			{
				Log("PdmNode.PrintItemAttribtes -> _Item is not a valid XmlElement !");
				return;
			}
			
			XmlNodeList nodeList = itemXmlElement.ChildNodes;
			foreach (XmlElement item in nodeList)
			{
				string itemValue = item.GetAttribute("keyed_name");
				if (string.IsNullOrEmpty(itemValue))
				{
					itemValue = item.InnerText;
				}
				
				Log("Attribute:'" + item.Name + "' / '" + itemValue + "'");
			}
		}

		/// <summary>
		/// Adds a PDM attribute to the xml.
		/// This method checks which kind of attributes need to be
		/// added, i.e. multiline or simple.
		/// </summary>
		/// <param name="name">Name of the attribute.</param>
		/// <param name="value">The value of this attribute.</param>
		public void AddPdmAttribute(string Name, string Value)
		{
			if (IsMultiLineAttribute(Name))
			{
				AddMultilinePdmAttribute(Name, Value);
			}
			else
			{
				AddSimplePdmAttribute(Name, Value);
			}
						
			// Add to hash table
			_PdmAttrHashtable.Add(Name, Value);
		}
 
		/// <summary>
		/// Appends a simple PDM attribute to the internal xml 
		/// representation.
		/// </summary>
		/// <param name="name">The name of the attribute.</param>
		/// <param name="value">The value of the attribute.</param>
		private void AddSimplePdmAttribute(string Name, string Value)
		{
			CheckXmlAttributes();
			_ArasUtilObj.CheckForNull(_ResponseXmlDoc);
			XmlElement tmpXmlElement = _ResponseXmlDoc.CreateElement("a");
			_ResponseDocRootXmlElementOfNode.AppendChild(tmpXmlElement);
			tmpXmlElement.SetAttribute("name", Name);
			XmlNode txtNode = null;
			txtNode = _ResponseXmlDoc.CreateTextNode(Value);
			tmpXmlElement.AppendChild(txtNode);
		}
		
		/// <summary>
		/// This method creates a string array from all lines in a multiline attribute
		/// Windchill does not support properties with multiple lines in their string.
		/// These attributes need to be parsed and given to Windchill line by line.
		/// </summary>
		/// <param name="name">Name of the property to create.</param>
		/// <param name="value">Value of this attribute in a string.</param>
		private void AddMultilinePdmAttribute(string Name, string Value)
		{
			CheckXmlAttributes();
			
			// Create attribute tag
			XmlElement tmpXmlElement = _ResponseXmlDoc.CreateElement("a");
			_ResponseDocRootXmlElementOfNode.AppendChild(tmpXmlElement);
			tmpXmlElement.SetAttribute("name", Name);
			tmpXmlElement.SetAttribute("type", "GenericSimpleList");
			
			// Create value tags
			string[] valueArr = Value.Split(new string[]{System.Environment.NewLine}, StringSplitOptions.None);

			foreach (string item in valueArr)
			{
				XmlElement valueElem = _ResponseXmlDoc.CreateElement("v");
				tmpXmlElement.AppendChild(valueElem);
				XmlText valueText = _ResponseXmlDoc.CreateTextNode(item);
				valueElem.AppendChild(valueText);
			}
		}
		
		/// <summary>
		/// Check if the attribute should be multiline.
		/// This information must be supplied in this method by checking if the
		/// given attribute name is of this type.
		/// </summary>
		/// <param name="name">The name of an attribute.</param>
		/// <returns>Returns true in this method if the given attribute is of a multiline type.</returns>
		private bool IsMultiLineAttribute(string Name)
		{
			// Only "description" is sent as a multi-line list. Every other name is sent as a
			// single text value.
			if ("description" == Name)
			{
				return true;
			}
			
			return false;
		}
		
		/// <summary>
		/// Get a pdm attribute value specified by name.
		/// </summary>
		/// <param name="name">Name of the pdm attribute.</param>
		/// <returns>The pdm attribute value.</returns>
		public string GetPdmAttrVal(string Name)
		{
			return InternalItem.getProperty(Name);
		}

		/// <summary>
		/// Returns the xml of this item.
		/// </summary>
		/// <returns>The xml of this item</returns>
		public XmlElement GetXmlElement()
		{
			PrepareXml();
			return _ResponseDocRootXmlElementOfNode;
		}

		/// <summary>
		/// Gets the Pdm class based on the type of the Aras item.
		/// </summary>
		/// <returns>The PDM class of the item.</returns>
		public virtual string GetPdmClass()
		{
			string MainClass = string.Empty;
			string SubClass = string.Empty;
			GetPdmClassInformation(ref MainClass, ref SubClass);
			// With a sub class the result is "/Main/Sub", for example "/Document/Drawing". Without
			// one it is just the main class, with no slash.
			string ClassString  = SubClass == string.Empty ? MainClass : "/" + MainClass + "/" + SubClass;
			return ClassString;
		}
		
		/// <summary>
		/// Gets the Pdm class based on the type of the Aras item.
		/// </summary>
		/// <returns>The PDM class of the item.</returns>
		public string GetPdmMainClass()
		{
			string MainClass = string.Empty;
			string SubClass = string.Empty;
			GetPdmClassInformation(ref MainClass, ref SubClass);
			return MainClass;
		}

		/// <summary>
		/// Gets the Pdm class based on the type of the Aras item.
		/// </summary>
		/// <param name="PdmMainClass">The PDM main class of the item.</param>
		/// <param name="PdmSubClass">The PDM sub class of the item.</param>
		public void GetPdmClassInformation(ref string PdmMainClass, ref string PdmSubClass)
		{
			string PdmClassInfo = string.Empty;
			GetPdmClassInformation(ref PdmMainClass, ref PdmSubClass, ref PdmClassInfo);
		}

		/// <summary>
		/// Gets the Pdm class based on the type of the Aras item.
		/// </summary>
		/// <param name="PdmMainClass">The PDM main class of the item.</param>
		/// <param name="PdmSubClass">The PDM sub class of the item.</param>
		/// <param name="PdmClassInfo">The PDM class info of the item.</param>
		public void GetPdmClassInformation(ref string PdmMainClass, ref string PdmSubClass, ref string PdmClassInfo)
		{
			// The class triple is computed once and cached in the fields. The empty main class
			// acts as the "not yet computed" marker, so an item whose main class resolves to empty
			// is recomputed on every call.
			if (_PdmMainClass == string.Empty)
			{
				string pdmClass = GetPdmClassInternal();
				_PdmNodeUtilObj.GetPdmClassInformation(pdmClass, ref _PdmMainClass, ref _PdmSubClass, ref _PdmClassInfo);
			}
			
			PdmMainClass = _PdmMainClass;
			PdmSubClass = _PdmSubClass;
			PdmClassInfo = _PdmClassInfo;
		}

		protected string GetPdmClassInternal()
		{
			XmlElement itemXmlElement = InternalItem.node;
			if (null == itemXmlElement)
			{
				Log("PdmNode.GetPdmClassInternal -> _Item is not a valid XmlElement, returning no type !");
				// Without the item's XML the class cannot be derived, so this throws instead of
				// returning an empty class.
				throw new PwbException("Item is not a valid XmlElement, returning no type.");
			}
			
			string pdmClass = _XmlUtilObj.GetFirstXmlNodeValue(itemXmlElement, "classification");
			
			// A classification without a leading slash is qualified with the item type. For
			// example, type Part with classification "Std" gives "/Part/Std".
			if (!string.IsNullOrEmpty(pdmClass) && (false == pdmClass.StartsWith("/")))
			{
				pdmClass = "/" + itemXmlElement.GetAttribute("type") + "/" + pdmClass;
			}
			
			// When there is no classification, the item type alone is used.
			if (string.IsNullOrEmpty(pdmClass))
			{
				pdmClass = itemXmlElement.GetAttribute("type");
			}
			
			return pdmClass;
		}

		/// <summary>
		/// Adds a piece of info to the PwbInfo
		/// </summary>
		/// <param name="Name">Name</param>
		/// <param name="Value">Value</param>
		protected void AddPwbInfoAttribute(string Name, string Value)
		{
			AddPwbInfoAttribute(Name, Value, string.Empty);
		}

		/// <summary>
		/// Update PwbInfo attributes. Maintains PwbInfoAttrHashtable
		/// </summary>
		/// <param name="Name">Name</param>
		/// <param name="Value">Value</param>
		protected void UpdatePwbInfoAttribute(string Name, string Value)
		{
			UpdatePwbInfoAttribute(Name, Value, string.Empty);
		}
		
		/// <summary>
		/// Removes an attribute from the PwbInfo xml
		/// </summary>
		/// <param name="Name">Attribute name to remove</param>
		protected void RemovePwbInfoAttribute(string Name)
		{
			PreparePwbInfoElement();
			CheckXmlAttributes();
			// The XPath is built from Name directly, so a name containing a single quote breaks
			// the query. Only the first matching v element is removed, but the hashtable entry is
			// always dropped.
			XmlNode AttrNode = _PwbInfoXmlElement.SelectSingleNode("v[@name='" + Name + "']");
			if (AttrNode != null)
			{
				XmlElement AttrElement = AttrNode as XmlElement;
				if (AttrElement == null)
				{
					throw new PwbException("Item is not a valid XmlElement !");
				}

				_PwbInfoXmlElement.RemoveChild(AttrElement);
			}

			if (_PwbInfoAttrHashtable.ContainsKey(Name))
			{
				_PwbInfoAttrHashtable.Remove(Name);
			}
		}
		
		/// <summary>
		/// Update PwbInfo attributes with an update direction. Maintains PwbInfoAttrHashtable
		/// </summary>
		/// <param name="Name">Name</param>
		/// <param name="Value">Value</param>
		/// <param name="updateDirection">updateDirection</param>
		protected void UpdatePwbInfoAttribute(string Name, string Value, string UpdateDirection)
		{
			PreparePwbInfoElement();
			CheckXmlAttributes();
			// If no entry exists this falls back to adding one. Otherwise the first match is
			// rewritten in place, and any further duplicates stay in the XML.
			XmlNode AttrNode = _PwbInfoXmlElement.SelectSingleNode("v[@name='" + Name + "']");
			if (null == AttrNode)
			{
				AddPwbInfoAttribute(Name, Value, UpdateDirection);
				return;
			}
			
			// Update the first node in the array and remove all others
			XmlElement tempXmlElement = null;
			if (AttrNode is XmlElement)
			{
				tempXmlElement = (XmlElement) AttrNode;
			}
			else
			{
				throw new PwbException("Item with name '" + Name + "' is not a valid xml element.");
			}
			
			if (UpdateDirection != string.Empty)
			{
				tempXmlElement.SetAttribute("direction", UpdateDirection);
			}
			
			// Remove existing text
			tempXmlElement.RemoveAll();
			
			// Create new text node
			XmlText txtNode = _ResponseXmlDoc.CreateTextNode(Value);
			
			// Add the new text to the existing element
			tempXmlElement.AppendChild(txtNode);
			
			// Also Update hashtable
			if (_PwbInfoAttrHashtable.ContainsKey(Name))
			{
				_PwbInfoAttrHashtable[Name] = Value;
			}
			else
			{
				_PwbInfoAttrHashtable.Add(Name, Value);
			}
		}

		/// <summary>
		/// Will prepare the XML Element that will host the PwbInfo till
		/// the consumer use it.
		/// </summary>
		private void PreparePwbInfoElement()
		{
			// The PwbInfo element is created lazily and appended after whatever is already in the
			// node. Clear resets the field to null so the next build creates a fresh element.
			if (_PwbInfoXmlElement == null)
			{
				_PwbInfoXmlElement = _ResponseXmlDoc.CreateElement("a");
				_ResponseDocRootXmlElementOfNode.AppendChild(_PwbInfoXmlElement);
				_PwbInfoXmlElement.SetAttribute("name", "PwbInfo");
				_PwbInfoXmlElement.SetAttribute("type", "GenericNameValueList");
			}
		}

		/// <summary>
		/// Add PwbInfo attribute to xml document. Will maintain _PwbInfoAttrHashtable
		/// </summary>
		/// <param name="Name">Name</param>
		/// <param name="Value">Value</param>
		/// <param name="UpdateDirection">UpdateDirection</param>
		protected void AddPwbInfoAttribute(string Name, string Value, string UpdateDirection)
		{
			PreparePwbInfoElement();
			CheckXmlAttributes();

			// This always appends a new v element, even when Name already exists. Calling it twice
			// for one name leaves two entries in the XML, while the hashtable keeps only the last
			// value.
			XmlElement tempXmlElement = _ResponseXmlDoc.CreateElement("v");
			_PwbInfoXmlElement.AppendChild(tempXmlElement);
			tempXmlElement.SetAttribute("name", Name);
			
			if (UpdateDirection != string.Empty)
			{
				tempXmlElement.SetAttribute("direction", UpdateDirection);
			}
			
			XmlText txtNode = _ResponseXmlDoc.CreateTextNode(Value);
			tempXmlElement.AppendChild(txtNode);
			
			if (!_PwbInfoAttrHashtable.ContainsKey(Name))
			{
				_PwbInfoAttrHashtable.Add(Name, Value);
			}
			else
			{
				// Its redunant but who cares
				_PwbInfoAttrHashtable[Name] = Value;
			}
		}

		protected void Log(string StringToWrite)
		{
			if (_Log != null)
				_Log.WriteLine(StringToWrite);
		}

		protected PdmSessionInfo GetSessionInfoObj()
		{
			if (null == _PdmSessionInfo)
			{
				// This assumes _Log is set. A node built with the constructor that takes only the
				// document has no log, so this line throws a null reference instead of the
				// PwbException.
				_Log.WriteLine("PdmNode.GetSessionInfo -> _PdmSessionInfo == null !");
				throw new PwbException("PdmSessionInfo does not exist.");
			} 
			else
			{
				return _PdmSessionInfo;
			}
		}
		
		protected void CheckXmlAttributes()
		{
			_ArasUtilObj.CheckForNull(_ResponseXmlDoc, "PdmNode.CheckXmlAttributes -> _ResponseXmlDoc");
			_ArasUtilObj.CheckForNull(_ResponseDocRootXmlElementOfNode, "PdmNode.CheckXmlAttributes -> _ResponseDocRootXmlElementOfNode");
		}

		/// <summary>
		/// Refreshes the object with the latest information from the PDM system.
		/// </summary>
		public void Refresh()
		{
			// The item is re-read by its type and id. A missing item fails the check, and _Item
			// keeps its old value.
			Aras.IOM.Item item = _Innovator.getItemById(_Item.getType(), _Item.getID());
			_ArasUtilObj.CheckItem(item, "Object of type " + _Item.getType() + " does not exist.");
			_Item = item;
			_IsDataLoaded = false;
		}
		
		/// <summary>
		/// Makes sure that the xml contains all information.
		/// </summary>
		protected void PrepareXml()
		{
			// With no item there is nothing to build, and the node's XML stays as it was.
			if (_Item == null)
			{
				return;
			}
			
			// PreLoadData is expected to end in SetLoadData, which sets _IsDataLoaded.
			// CreateRelation, DeleteRelation and Refresh reset the flag so the next read loads
			// fresh data.
			if (!IsDataLoaded())
			{
				_ArasUtilObj.PreLoadData(_Innovator, _PdmSessionInfo, this);
			}
			
			// The XML is rebuilt on every call, even when the data is already loaded. This
			// includes every read of IsLockedByAnotherUser.
			BuildPwbXmlDomStructure();
		}
		
		/// <summary>
		/// Check if data for the item is loaded.
		/// </summary>
		/// <returns>True if the data is preloaded.</returns>
		public bool IsDataLoaded()
		{
			return _IsDataLoaded;
		}
	}
}
