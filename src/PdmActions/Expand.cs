/*
 * Handles expand requests against Aras. Expand and MultiExpand read the source id and class from
 * the request's o/a elements and the relation class and direction from o/r/a. They then load the
 * source item, expand it with PdmTree, and append the tree to the response element, turning
 * failures inside their try blocks into information messages. CustomExpand hands the request
 * element to CustomExpansion, which for each requested object picks, by SQL, the Part CAD relation
 * to the highest CAD generation and appends the object, the relation and the target. The attribute
 * names used to find the id, class and direction values come from the session info dictionary.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using PwbArasCommon;
using System.Xml;
using Aras.IOM;
using PwbServerAddin.Base;


namespace PwbServerAddin.PdmActions
{
    //Browse / Expand
    internal class Expand : PdmAction
    {
        //Constructor
        public Expand(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref XmlElement ResponseFunctionXmlElement, ref TempFileWriter Log)
            : base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref Log)
        { }

        //Public methods
        public override XmlDocument PerformAction()
        {
            _Log.WriteLine("Expand.PerformAction");

            //Read Request function and session info
            //Source
            string SourceKeyedName = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new List<string> { "o", "a" }, "name", GetSessionInfo().GetSessionInfoDictionary()["keyAttribute"]);
            // Each value is the inner text of the first a element directly under an o element
            // whose name attribute equals the session's keyAttribute or classAttribute; a missing
            // element gives null. The class is reduced to its main class before it is used as the
            // item type.
            string SourceClass = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new List<string> { "o", "a" }, "name", GetSessionInfo().GetSessionInfoDictionary()["classAttribute"]);
            SourceClass = _PdmNodeUtilObj.GetPdmMainClass(SourceClass);

            //Relation Part
            string RelationClass = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new List<string> { "o", "r", "a" }, "name", GetSessionInfo().GetSessionInfoDictionary()["classAttribute"]);
            // The relation class read from o/r/a is split into a main class and a sub class, and
            // both are handed to PdmTree.Expand.
            string ExpandMainClass = _PdmNodeUtilObj.GetPdmMainClass(RelationClass);
            string ExpandSubClass = _PdmNodeUtilObj.GetPdmSubClass(RelationClass);

            string RelationshipMethod = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new List<string> { "o", "r", "a" }, "name", GetSessionInfo().GetSessionInfoDictionary()["relationshipAttribute"]);
            // Direction is decided by suffix only: a value ending in LeftToRight sets the first
            // flag, one ending in RightToLeft the second. A null value makes EndsWith throw here,
            // before the try block, so that exception leaves PerformAction uncaught.
            bool RelationMethodLeftToRight = RelationshipMethod.EndsWith("LeftToRight");
            bool RelationMethodRightToLeft = RelationshipMethod.EndsWith("RightToLeft");

            _Log.WriteLine("Expand -> '" + SourceKeyedName + "' / '" + SourceClass + "' / '" + ExpandMainClass + "' / '" + RelationshipMethod + "' / '" + RelationMethodLeftToRight + "' / '" + RelationMethodRightToLeft + "'");

            try
            {
                //RelationshipMethod check
                if (!RelationMethodLeftToRight && !RelationMethodRightToLeft)
                {
                    // This exception is raised inside the try, so the catch below absorbs it; the
                    // user sees only the generic no-item message, and the direction text reaches
                    // the log.
                    throw new System.ApplicationException("PwbServer.Expand -> relation direction '" + RelationshipMethod + "' is not valid !");
                }

                //ExpectedObjectClass attribute reading
                string ExpectedObjectClass = "";
                // Left-to-right expansion passes an empty expected class; only right-to-left reads
                // ExpectedObjectClass from the request and reduces it to its main class.
                if (RelationMethodLeftToRight)
                {
                    ExpectedObjectClass = "";
                }
                else
                {
                    ExpectedObjectClass = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new List<string> { "o", "r", "a" }, "name", "ExpectedObjectClass");
                    ExpectedObjectClass = _PdmNodeUtilObj.GetPdmMainClass(ExpectedObjectClass);
                }

                //AdditionalInfo attribute
                string AdditionalInfo = "";
                // AdditionalInfo is handed to the tree unchanged and is null when the request has
                // no such a element.
                AdditionalInfo = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new List<string> { "o", "r", "a" }, "name", "AdditionalInfo");

                //Display message
                string DisplayMessage = "";

                //Source
                Item SourceObj = _Innovator.getItemById(SourceClass, SourceKeyedName);
                // The item is checked three ways in turn: CheckItem, a null test and isError. Any
                // exception from these checks is caught below and reported with the generic
                // message.
                _ArasUtilObj.CheckItem(SourceObj, "Object of type " + SourceClass + " does not exist.");

                if (SourceObj == null)
                {
                    throw new PwbException("Selected " + SourceClass + " object does not exist.");
                }

                if (SourceObj.isError())
                {
                    throw new PwbException("Expand.PerformAction -> SourceItem is error:'" + SourceObj.getErrorString() + "' !");
                }

                PdmObject Source = new PdmObject(_Innovator, GetSessionInfo(), ref SourceObj, ref _ResponseXmlDoc, ref _Log);
                PdmTree tree = new PdmTree(_Innovator, GetSessionInfo(), Source, ref _ResponseXmlDoc, ref _Log);
                // On false, the display message filled in by Expand goes to the user as
                // information, and the response is returned without any tree content.
                bool result = tree.Expand(ExpandMainClass, ExpandSubClass, RelationMethodLeftToRight, ExpectedObjectClass, AdditionalInfo, ref DisplayMessage);
                if (!result)
                {
                    AddMessageToUser(DisplayMessage, MessageType.Information);
                    return _ResponseXmlDoc;
                }

                //Add result to response document
                tree.AppendToXML(ref _ResponseFunctionXmlElement);
            }
            catch (Exception Ex)
            {
                // Every exception from the try ends here: its message and stack trace go to the
                // log, and the method still returns the response document normally.
                _Log.WriteLine("Expand.PerformAction -> caught exception: '" + Ex.Message + "'");
                _Log.WriteLine(Ex.StackTrace);
                AddMessageToUser("No item returned from expand.", MessageType.Information);
            }
            return _ResponseXmlDoc;
        }
    } //end of class Expand

    /// <summary>
    /// This kind of expand contains the direction (left to right or right to left)
    /// </summary>
    class MultiExpand : PdmAction
    {
        /// <summary>
        /// Constructor for MultiExpand class.
        /// </summary>
        /// <param name="InnovatorObj"></param>
        /// <param name="RequestFunctionElement"></param>
        /// <param name="PdmSessionInfoObj"></param>
        /// <param name="ResponseFunctionXmlElement"></param>
        /// <param name="Log"></param>
        public MultiExpand(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref XmlElement ResponseFunctionXmlElement, ref TempFileWriter Log)
            : base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref Log)
        {
        }

        /// <summary>
        /// Performs the multi expand.
        /// </summary>
        public override XmlDocument PerformAction()
        {
            _Log.WriteLine("MultiExpand .PerformAction");
            // Reads the same request values as Expand: the object id and class from o/a, and the
            // relation class and direction from o/r/a.
            string ObjectId = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new List<string>() { "o", "a" },
               "name", GetSessionInfo().GetSessionInfoDictionary()["keyAttribute"]);
            string InputType = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new List<string>() { "o", "a" },
               "name", GetSessionInfo().GetSessionInfoDictionary()["classAttribute"]);
            InputType = _PdmNodeUtilObj.GetPdmMainClass(InputType);
            string RelationshipType = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new List<string>() { "o", "r", "a" },
               "name", GetSessionInfo().GetSessionInfoDictionary()["classAttribute"]);
            string RelationshipMainClass = _PdmNodeUtilObj.GetPdmMainClass(RelationshipType);
            string RelationshipSubClass  = _PdmNodeUtilObj.GetPdmSubClass(RelationshipType);
            string RelationshipDirection = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new List<string>() { "o", "r", "a" },
               "name", GetSessionInfo().GetSessionInfoDictionary()["relationshipAttribute"]);
            bool LeftToRight = RelationshipDirection.EndsWith("LeftToRight");
            bool RightToLeft = RelationshipDirection.EndsWith("RightToLeft");
            _Log.WriteLine("MultiExpand -> '" + ObjectId + "' / '" +  InputType + "' / '" + RelationshipMainClass
               + "' / '" + RelationshipDirection + "' / '" + LeftToRight + "' / '" + RightToLeft + "'");
            // Unlike Expand, this check runs outside any try, so an invalid direction throws
            // ApplicationException to the caller instead of becoming a user message.
            if (!(LeftToRight || RightToLeft))
            {
               throw new ApplicationException("PwbServer.MultiExpand -> relation direction '" + RelationshipDirection + "' is not valid !");
            }
            string RightType = "";
            // For left-to-right the right-hand type comes from GetRightType; for example, the BOM
            // relation maps to the BOM object type. For right-to-left the type is read from
            // ExpectedObjectClass.
            if (LeftToRight)
            {
               RightType = GetRightType(RelationshipMainClass);
            }
            else
            {
               RightType = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new List<string>() { "o", "r", "a" },
                 "name", "ExpectedObjectClass");
               RightType = _PdmNodeUtilObj.GetPdmMainClass(RightType);
            }

            /* get addition info */
            string additionInfo = "";            
            additionInfo = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new List<string>() { "o", "r", "a" }, 
               "name", "AdditionalInfo");
            
            /* perform expand */
            string ExpandResult = "";
            // Loading the item and CheckItem run before the try, so failures here also propagate
            // to the caller.
            Item MasterItem = _Innovator.getItemById(InputType, ObjectId);
            _ArasUtilObj.CheckItem(MasterItem, "Object of type " + InputType + " does not exist.");
            try
            {
               PdmObject startObject = new PdmObject(_Innovator, GetSessionInfo(), ref MasterItem, ref _ResponseXmlDoc, ref _Log);
               PdmTree MultiExpandTree = new PdmTree(_Innovator, GetSessionInfo(), startObject, ref _ResponseXmlDoc, ref _Log);

               if (LeftToRight)
               {
                  // The left-to-right overload takes the start id and types directly. Emptiness is
                  // detected afterwards with HasChildren, and when it is empty a message is added
                  // but the tree is still appended below.
                  MultiExpandTree.MultiExpand(ObjectId, InputType, RelationshipMainClass, RelationshipSubClass, RightType, additionInfo);
                  if (!MultiExpandTree.HasChildren(ObjectId)) // no children	==> create information message
                  {
                     AddMessageToUser("No item returned from multi expand.", MessageType.Information);
                  }
               }
               else
               {
                  // The right-to-left overload reports success itself; on false, its ExpandResult
                  // text becomes the user message and nothing is appended.
                  bool MultiExpandSuccess = MultiExpandTree.MultiExpand(RelationshipMainClass, RelationshipSubClass,
                                                                        LeftToRight, RightType, additionInfo, ref ExpandResult);
                  if (!MultiExpandSuccess)
                  {
                     AddMessageToUser(ExpandResult, MessageType.Information);
                     return this._ResponseXmlDoc;
                  }
               }
               // Reached after any left-to-right expansion, with or without children, and after a
               // successful right-to-left one.
               MultiExpandTree.AppendToXML(ref _ResponseFunctionXmlElement);
            }
            catch (System.Exception excObj)
            {
               _Log.WriteLine("MultiExpand.PerformAction -> caught exception: '" + excObj.Message + "'");
               _Log.WriteLine(excObj.StackTrace);
               // Exceptions raised inside the try are logged with their stack trace and shown to
               // the user only as this generic text.
               AddMessageToUser("No item returned from multi expand.", MessageType.Information);
            }
            return this._ResponseXmlDoc;
        }


      /// <summary>
      /// input id and type
      /// </summary>
      /// <param name="RelationType"></param>
      /// <returns>Arastype</returns>
      private String GetRightType(String RelationType)
      {
         // Maps a relation main class to the type on its right side by exact string comparison
         // against session values. The BOM relation gives the BOM object type, while the
         // part-to-CAD relation and the CATIA document structure class both give the CATIA file
         // type. Any other value throws PwbException, which is not caught in PerformAction.
         if (RelationType == _PdmSessionInfoObj.GetArasBomRelationType())
          {
             return _PdmSessionInfoObj.GetArasBomObjectType();
          }
          else if (RelationType == _PdmSessionInfoObj.GetPartToCadDocRelation()) 
          {
            return _PdmSessionInfoObj.GetCatiaFileType();
          }
          else if (RelationType == _PdmSessionInfoObj.GetCatiaDocStructMainClass())
          {
            return _PdmSessionInfoObj.GetCatiaFileType();
          }
          else
          {
              throw new PwbException("MultiExpand:GetRightType -> Invalid argument: [" + RelationType + "]");
          }
      }
   }


   /// <summary>
   /// Holds the state for one custom expansion: the element whose direct o children are expanded,
   /// the Aras connection, the session info, and the response element that receives the results.
   /// PerformExpansion appends the object, its chosen Part CAD relation and the CAD target for each
   /// input.
   /// </summary>
   class CustomExpansion
   {
      private XmlElement _ExpansionRootXmlElement;
      private Innovator _Innovator;
      private PdmSessionInfo _PdmSessionInfoObj;
      private XmlElement _ResponseFunctionXmlElement;
      private XmlDocument _ResponseXmlDoc;
      private List<UserMessage> _UserMessages;
      private TempFileWriter _Log;

      private HashSet<PdmObject> _ExpandedPdmObjs;
      private HashSet<PdmRelation> _ExpandedPdmRels;


      public CustomExpansion(XmlElement ExpansionRootXmlElement, Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj,
                             ref XmlElement ResponseFunctionXmlElement, ref List<UserMessage> UserMessages, ref TempFileWriter Log)
      {
         _ExpansionRootXmlElement = ExpansionRootXmlElement;
         _Innovator = InnovatorObj;
         _PdmSessionInfoObj = PdmSessionInfoObj;
         _ResponseFunctionXmlElement = ResponseFunctionXmlElement;
         // The document is taken from the response element so that elements built with it can be
         // appended there; XmlNode.AppendChild rejects nodes that belong to another document.
         _ResponseXmlDoc = _ResponseFunctionXmlElement.OwnerDocument;
         _UserMessages = UserMessages;
         _Log = Log;
         _ExpandedPdmObjs = new HashSet<PdmObject>();
         _ExpandedPdmRels = new HashSet<PdmRelation>();
      }

      public Item GetConfiguredPartCadRelation(Innovator InnovatorObj, string partId)
      {
         StringBuilder myQuery = new StringBuilder();

         // The query keeps one PART_CAD row for the part, joined to its CAD item and sorted by CAD
         // generation descending, so the link to the highest generation wins. For example, links
         // to generations 1, 2 and 3 yield the link to generation 3.
         myQuery.AppendLine(" SELECT TOP 1 pcad.ID FROM [PART_CAD] pcad");
         myQuery.AppendLine(" INNER JOIN [CAD] cad ON cad.ID = pcad.RELATED_ID");
         // Single quotes in the id are doubled so the value stays inside the SQL string literal; a
         // null id becomes an empty string.
         myQuery.AppendLine(" WHERE pcad.SOURCE_ID = '" + (partId ?? "").Replace("'", "''") + "'");
         myQuery.AppendLine(" ORDER BY cad.GENERATION DESC");
         _Log.WriteLine("CustomExpand.GetConfiguredPartCadRelation => SQL : " + myQuery);

         Item PartCadRelationItem = InnovatorObj.applySQL(myQuery.ToString());

         ArasUtil ArasUtilObj = new ArasUtil();

         // The SQL selects only the id, so the relation is then reloaded as a full Part CAD item
         // by that id and checked with CheckItem.
         PartCadRelationItem = _Innovator.getItemById("Part CAD", PartCadRelationItem.getID());
         ArasUtilObj.CheckItem(PartCadRelationItem, "Object of type Part CAD does not exist.");

         return PartCadRelationItem;
      }

      /// <summary>
      /// Perform custom expansion
      /// </summary>
      public void PerformExpansion()
      {
         PdmNodeUtil myPdmNodeUtilObj = new PdmNodeUtil();
         XmlUtil myXmlUtilObj = new XmlUtil();
         // Only o elements that are direct children of the expansion root are processed, in
         // document order.
         List<XmlElement> ObjectElements = myXmlUtilObj.GetChildXmlElements(_ExpansionRootXmlElement, "o");
         foreach (XmlElement ObjectElement in ObjectElements)
         {
            // The id and type come from a elements directly under each o, selected through the
            // session's keyAttribute and classAttribute names.
            string ObjectId = myXmlUtilObj.GetFirstXmlNodeValue(ObjectElement, new List<string>() { "a" },
                                                              "name", _PdmSessionInfoObj.GetSessionInfoDictionary()["keyAttribute"]);
            string ObjectType = myXmlUtilObj.GetFirstXmlNodeValue(ObjectElement, new List<string>() { "a" },
                                                                   "name", _PdmSessionInfoObj.GetSessionInfoDictionary()["classAttribute"]);
            _Log.WriteLine("CustomExpansion.PerformExpansion -> SourceObjectId:'" + ObjectId + "', SourceObjectType:'" + ObjectType + "'");
            string ObjectMainClass = myPdmNodeUtilObj.GetPdmMainClass(ObjectType);
            ArasUtil helperArasUtilLocal = new ArasUtil();
            Item MasterItem = _Innovator.getItemById(ObjectMainClass, ObjectId);
            helperArasUtilLocal.CheckItem(MasterItem, "Object of type " + ObjectMainClass + " does not exist.");

            // The request's own relation data is not read; the relation followed is always the
            // part-to-CAD relation.
            PdmObject StartObject = new PdmObject(_Innovator, _PdmSessionInfoObj, ref MasterItem, ref _ResponseXmlDoc, ref _Log);

            // use the part cad relation to the latest generation of the cad document
            Item ConfiguredRelation = GetConfiguredPartCadRelation(_Innovator, ObjectId);
            // The relation object wraps the Part CAD item chosen by generation above.
            PdmRelation PdmCatiaPartLink = new PdmRelation(_Innovator, _PdmSessionInfoObj, ConfiguredRelation, true, ref _ResponseXmlDoc, ref _Log);

            // For each input object, three elements are appended in order: the start object, the
            // relation, and the relation's target. Nothing is deduplicated across inputs, so
            // repeated objects are appended again.
            _ResponseFunctionXmlElement.AppendChild(StartObject.GetXmlElement());
            _ResponseFunctionXmlElement.AppendChild(PdmCatiaPartLink.GetXmlElement());
            PdmObject targetPdmObj = PdmCatiaPartLink.GetTargetPdmObject();
            _ResponseFunctionXmlElement.AppendChild(targetPdmObj.GetXmlElement());
         }
      }
   }

   /// <summary>
   ///  CustomExpand
   /// </summary>
   class CustomExpand : PdmAction
   {
      /// <param name="InnovatorObj"></param>
      /// <param name="RequestFunctionElement"></param>
      /// <param name="PdmSessionInfoObj"></param>
      /// <param name="ResponseFunctionXmlElement"></param>
      /// <param name="Log"></param>
      public CustomExpand(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, 
                          ref XmlElement ResponseFunctionXmlElement, ref TempFileWriter Log)
         : base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref Log)
      {
      }

      /// <summary>
      /// There is no try block here, so an exception from the expansion propagates to the caller
      /// before the user messages are added.
      /// </summary>
      public override XmlDocument PerformAction()
      {
         _Log.WriteLine("CustomExpand.PerformAction");
         // The whole request function element serves as the expansion root, and the action's
         // message list and log are passed by reference to CustomExpansion.
         CustomExpansion CustomExpansionObj = new CustomExpansion(this._RequestFunctionElement, this._Innovator, GetSessionInfo(), ref this._ResponseFunctionXmlElement, ref this._UserMessages, ref this._Log);
         CustomExpansionObj.PerformExpansion();
         AddUserMessagesToResponseXml();
         return _ResponseXmlDoc;
      }
   } // end class CustomExpand
}
