/*
 * Base for server-side PDM actions. Each subclass implements PerformAction and writes its result
 * into the document that owns the response function element given to the constructor. Helpers add
 * user messages under a single pdmMessages element, append custom tags, turn server error items
 * into readable text and split brace-delimited multi-value strings. Further helpers handle
 * generation changes: reporting new revisions, listing superseded relations, and deleting instance
 * relations with client notification. The constructor checks its arguments for null, and every
 * helper writes to the same response element, so all output of one action lands in one document.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;

using PwbServerAddin.Base;
using PwbArasCommon;

namespace PwbServerAddin.PdmActions
{
    abstract class PdmAction
    {
        protected Innovator _Innovator;
        protected XmlElement _RequestFunctionElement;
        protected XmlElement _ResponseFunctionXmlElement;
        protected XmlDocument _ResponseXmlDoc;
        protected PdmSessionInfo _PdmSessionInfoObj;
        protected List<UserMessage> _UserMessages;
        protected TempFileWriter _Log;
        protected XmlUtil _XmlUtilObj;
        protected ArasUtil _ArasUtilObj;
        protected PdmNodeUtil _PdmNodeUtilObj;
        
        /// <summary>
        /// The subclasses shown here all return _ResponseXmlDoc, the response element's owner
        /// document.
        /// </summary>
        public abstract XmlDocument PerformAction();

        public PdmAction(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref XmlElement ResponseFunctionXmlElement, ref TempFileWriter Log)
        {
            _ArasUtilObj = new ArasUtil();
            _ArasUtilObj.CheckForNull(InnovatorObj, "Parameter InnovatorObj is null.");
            _ArasUtilObj.CheckForNull(RequestFunctionElement, "Parameter RequestFunctionElement is null.");
            _ArasUtilObj.CheckForNull(PdmSessionInfoObj, "Parameter PdmSessionInfoObj is null.");
            _ArasUtilObj.CheckForNull(ResponseFunctionXmlElement, "Parameter ResponseFunctionXmlElement is null.");
            _ArasUtilObj.CheckForNull(Log, "Parameter Log is null.");
            _Innovator = InnovatorObj;
            _RequestFunctionElement = RequestFunctionElement;
            _ResponseFunctionXmlElement = ResponseFunctionXmlElement;
            // Starts empty and is not filled by this class. AddUserMessagesToResponseXml writes
            // out whatever subclasses put into it.
            _UserMessages = new List<UserMessage>();
            _Log = Log;
            _PdmSessionInfoObj = PdmSessionInfoObj;
            _ResponseXmlDoc = _ResponseFunctionXmlElement.OwnerDocument;
            _XmlUtilObj = new XmlUtil();
            _PdmNodeUtilObj = new PdmNodeUtil();
        }

        /// <summary>
        /// Returns the text reported to the user. That is the error item's converted string when
        /// the exception carries an item, otherwise the exception message.
        /// </summary>
        protected string AddErrorMessageToUser(PwbException PwbEx)
        {
            if (PwbEx.ErrorItem != null)
            {
                return AddErrorMessageToUser(PwbEx.ErrorItem);
            }
            else
            {
                AddMessageToUser(PwbEx.Message, MessageType.Error);
                return PwbEx.Message;
            }
        }

        protected string AddErrorMessageToUser(Item ErrorItemObj)
        {
            _ArasUtilObj.CheckForNull(ErrorItemObj, "Parameter ErrorItemObj is null.");
            string UserErrorString = AddMessageToUser(ErrorItemObj, MessageType.Error);
            return UserErrorString;
        }

        protected string AddMessageToUser(Item ErrorItemObj, MessageType MessageTypeObj)
        {
            string UserErrorString = GetUserErrorString(ErrorItemObj);
            AddMessageToUser(UserErrorString, MessageTypeObj);
            return UserErrorString;
        }

        /// <summary>
        /// Logs all four error fields, but only the error string reaches the user. One known lock
        /// exception name is replaced by a readable sentence, and every other string passes through
        /// unchanged.
        /// </summary>
        protected string GetUserErrorString(Item ErrorItemObj)
        {
            _ArasUtilObj.CheckForNull(ErrorItemObj, "Parameter ErrorItemObj is null");
            string ErrorCode = ErrorItemObj.getErrorCode();
            string ErrorString = ErrorItemObj.getErrorString();
            string ErrorDetail = ErrorItemObj.getErrorDetail();
            string ErrorSource = ErrorItemObj.getErrorSource();
            _Log.WriteLine("PdmAction.GetUserErrorString -> ErrorCode:'" + ErrorCode + "' / ErrorString:'" + ErrorString + "' / ErrorDetail:'" + ErrorDetail + "' / ErrorSource:'" + ErrorSource + "'");
            string UserErrorString;
            if (ErrorString == "Aras.Server.Core.ItemIsLockedBySomeoneElseException")
            {
                UserErrorString = "The item is locked by someone else.";
            }
            else
            {
                UserErrorString = ErrorString;
            }
            return UserErrorString;
        }

        /// <summary>
        /// Single-argument form that always uses the Information type.
        /// </summary>
        protected void AddMessageToUser(string Message)
        {
            _ArasUtilObj.CheckForNull(Message, "Parameter Message is null.");
            AddMessageToUser(Message, MessageType.Information);
        }
        
        protected void AddMessageToUser(string Message, MessageType Type)
        {
            _ArasUtilObj.CheckForNull(Message, "Parameter Message is null.");
            XmlDocument OwnerDocument = _ResponseFunctionXmlElement.OwnerDocument;
            // The first existing pdmMessages child is reused, so repeated calls collect all
            // messages under one element in call order. The element is created on first use.
            XmlElement PdmMessagesXmlElement = _XmlUtilObj.GetFirstChildXmlElement(_ResponseFunctionXmlElement, "pdmMessages");
            if (PdmMessagesXmlElement == null)
            {
                PdmMessagesXmlElement = OwnerDocument.CreateElement("pdmMessages");
                _ResponseFunctionXmlElement.AppendChild(PdmMessagesXmlElement);
            }
            XmlElement PdmMessageXmlElement = OwnerDocument.CreateElement("pdmMessage");
            PdmMessagesXmlElement.AppendChild(PdmMessageXmlElement);
            XmlText TextNode = OwnerDocument.CreateTextNode(Message);
            PdmMessageXmlElement.AppendChild(TextNode);
            // An enum value other than these three leaves the message without a type attribute.
            switch (Type)
            {
                case MessageType.Information:
                    PdmMessageXmlElement.SetAttribute("type", "INFORMATION");
                    break;
                case MessageType.Warning:
                    PdmMessageXmlElement.SetAttribute("type", "WARNING");
                    break;
                case MessageType.Error:
                    PdmMessageXmlElement.SetAttribute("type", "ERROR");
                    break;
            }
        }

        /// <summary>
        /// Reuses the first existing TagName child as the container. For example, two calls with
        /// ("a", "b", ...) give one &lt;a&gt; holding two &lt;b&gt; children.
        /// </summary>
        protected void AddCustomTagToResponseXml(string TagName, string ChildTagName, string ChildTextContent)
        {
            _ArasUtilObj.CheckForNull(TagName, "PdmAction.AddCustomTagToResponseXml -> 'TagName' is null !");
            _ArasUtilObj.CheckForNull(ChildTagName, "PdmAction.AddCustomTagToResponseXml -> 'ChildTagName' is null !");
            _ArasUtilObj.CheckForNull(ChildTextContent, "PdmAction.AddCustomTagToResponseXml -> 'ChildTextContent' is null !");
            XmlDocument OwnerDocument = _ResponseFunctionXmlElement.OwnerDocument;
            XmlElement MessagesXmlElement = _XmlUtilObj.GetFirstChildXmlElement(_ResponseFunctionXmlElement, TagName);
            if (MessagesXmlElement == null)
            {
                MessagesXmlElement = OwnerDocument.CreateElement(TagName);
                _ResponseFunctionXmlElement.AppendChild(MessagesXmlElement);
            }
            XmlElement MessageXmlElement = OwnerDocument.CreateElement(ChildTagName);
            MessagesXmlElement.AppendChild(MessageXmlElement);
            XmlText TextNode = OwnerDocument.CreateTextNode(ChildTextContent);
            MessageXmlElement.AppendChild(TextNode);
        }
        
        /// <summary>
        /// Never reuses an element. Each call adds a new TagName element holding the text directly
        /// under the response element, so repeating an id repeats the tag.
        /// </summary>
        protected void AddCustomTagToResponseXml(string TagName, string ChildTextContent)
        {
            _ArasUtilObj.CheckForNull(TagName, "PdmAction.AddCustomTagToResponseXml -> 'ChildTagName' is null !");
            _ArasUtilObj.CheckForNull(ChildTextContent, "PdmAction.AddCustomTagToResponseXml -> 'ChildTextContent' is null !");
            XmlDocument OwnerDocument = _ResponseFunctionXmlElement.OwnerDocument;
            XmlElement MessagesXmlElement = OwnerDocument.CreateElement(TagName);
            _ResponseFunctionXmlElement.AppendChild(MessagesXmlElement);
            XmlText TextNode = OwnerDocument.CreateTextNode(ChildTextContent);
            MessagesXmlElement.AppendChild(TextNode);
        }
        
        /// <summary>
        /// The list is not cleared, so a second call writes every stored message again.
        /// </summary>
        protected void AddUserMessagesToResponseXml()
        {
            foreach (UserMessage UserMsg in _UserMessages)
            {
                AddMessageToUser(UserMsg.Message, UserMsg.Type);
            }
        }
        
         /// <summary>
         /// Splits on the exact separator "} {" (one space) and strips braces from each piece. For
         /// example, "{10 mm} {20 mm}" gives ["10 mm", "20 mm"]. A string without the separator
         /// gives one piece, and an empty string gives one empty piece.
         /// </summary>
         protected string[] ParseMultiQuantityString(string MQString)
        {
            _ArasUtilObj.CheckForNull(MQString, "Parameter MQString is null.");
            string[] Pieces = MQString.Split(new string[] { "} {" }, System.StringSplitOptions.None);
            string[] TrimmedPieces = new string[Pieces.Length];
            for (int Index = 0; Index < Pieces.Length; Index++)
            {
                TrimmedPieces[Index] = this.TrimString(Pieces[Index]);
            }
            return TrimmedPieces;
        }
        
        protected string TrimString(string StringToTrim)
        {
             return this.TrimString(StringToTrim, '{', '}');
        }
        
        /// <summary>
        /// TrimStart and TrimEnd remove every leading start character and every trailing end
        /// character, not just one. So "{{a}}" becomes "a", while braces inside the value stay.
        /// </summary>
        protected string TrimString(string StringToTrim, char StartChar, char EndChar)
        {
            StringToTrim = StringToTrim.TrimStart(new char[] { StartChar });
            return StringToTrim.TrimEnd( new char[] { EndChar });
        }
        
        /// <summary>
        /// Throws a PwbException instead of returning null, so callers can use the result directly.
        /// </summary>
        protected PdmSessionInfo GetSessionInfo()
        {
            if (_PdmSessionInfoObj == null)
            {
                _Log.WriteLine("PdmAction.GetSessionInfo -> _GetSessionInfoObj == null !");
                throw new PwbException("PdmSessionInfo does not exist.");
            }
            return _PdmSessionInfoObj;
        }
        
        /// <summary>
        /// Appends the XML of each superseded relation that PdmTreeUtil finds. Relations whose
        /// supersedes id equals the relation item's own id are skipped.
        /// </summary>
        protected void AddSupersededRelations(ObjectInputData ExistingObject, PdmObject CurrentPdmObject)
        {
            PdmTreeUtil PdmTreeUtilObj = new PdmTreeUtil();
            ICollection<PdmRelation> ListOfSupersededRelations = PdmTreeUtilObj.GetSupersededRelations(_Innovator, _PdmSessionInfoObj, ref _ResponseXmlDoc, ref _Log, ExistingObject, CurrentPdmObject );
            foreach (PdmRelation SupersededRelation in ListOfSupersededRelations)
            {
                string PwbSupersedes = SupersededRelation.PwbSupersedes;
                string PwbSupersededBy = SupersededRelation.InternalItem.getID();
                bool IsFakeSupersedeRelation = (PwbSupersedes == PwbSupersededBy);
                if (!IsFakeSupersedeRelation)
                {
                   _ResponseFunctionXmlElement.AppendChild(SupersededRelation.GetXmlElement());
                }
            }
        }
        
        /// <summary>
        /// Decides how the client must treat an edited item. If the major revision changed, the
        /// supersedes link is cleared and the user is asked to reload. Otherwise the current item
        /// is marked as superseding the original, and if its id differs from the requested OBID,
        /// the superseded relations are added. Null inputs or an object without versioning leave
        /// everything unchanged.
        /// </summary>
        protected void AddGenerationChangeInfo(ObjectInputData ObjInputData, Item OriginalItem, ref PdmObject CurrentPdmObj)
        {
            if ((ObjInputData == null) || (OriginalItem == null) || (CurrentPdmObj == null))
            {
                _Log.WriteLine("PdmAction.AddGenerationChangeInfo -> returning because of null references");
                return;
            }
            bool IsRevisionable = CurrentPdmObj.IsVersioningEnabled();
            if (!IsRevisionable)
            {
                return;
            }
            // Compares the major_rev property strings. For example, "A" on the original and "B" on
            // the current item counts as revised, while equal values do not.
            bool IsRevised = (CurrentPdmObj.InternalItem.getProperty("major_rev") != OriginalItem.getProperty("major_rev"));
            if (IsRevised)
            {
                CurrentPdmObj.PwbSupersedes = null;
                string DisplayName = _ArasUtilObj.GetDisplayName(CurrentPdmObj.InternalItem, GetSessionInfo().GetCatiaFileType());
                AddMessageToUser("A new revision of the item \"" + DisplayName + "\" was created. Please re-expand/re-load the current structure.");
            }
            else
            {
                CurrentPdmObj.PwbSupersedes = OriginalItem.getID();
                // True when the current item's id differs from the OBID sent in the request.
                bool NewVersionCreated = (ObjInputData.Obid != CurrentPdmObj.InternalItem.getID());
                if (NewVersionCreated)
                {
                    AddSupersededRelations(ObjInputData, CurrentPdmObj);
                }
            }
        }

        /// <summary>
        /// Defaults to telling the client to remove the relation.
        /// </summary>
        protected void DeleteInstanceRelation(Item RelationItem)
        {
            bool RemoveFromClient = true;
            DeleteInstanceRelation(RelationItem, RemoveFromClient);
        }
        
        
        /// <summary>
        /// Deletes the latest version of the given relation, not necessarily the passed item. A
        /// delete error becomes a warning message and no exception. On success the client is told
        /// to drop the relation under the passed item's id, which can differ from the id of the
        /// relation actually deleted.
        /// </summary>
        protected void DeleteInstanceRelation(Item RelationItem,  bool RemoveFromClient)
        {
            PdmRelation CurrentPdmRelationObj = new PdmRelation(_Innovator, _PdmSessionInfoObj, RelationItem, true, ref _ResponseXmlDoc, ref _Log);
            PdmRelation LatestPdmRelation = CurrentPdmRelationObj.GetLatestRelation();
            _ArasUtilObj.CheckForNull(LatestPdmRelation);
            PdmObject LatestSourcePdmObj = LatestPdmRelation.GetSourcePdmObject();
            // When the session forces new versions and the source object is versioned, that object
            // is unlocked and locked again before the delete.
            if (_PdmSessionInfoObj.IsCreateNewVersionForced())
            {
                if (LatestSourcePdmObj.IsVersioningEnabled())
                {
                    LatestSourcePdmObj.Unlock();
                    LatestSourcePdmObj.Lock();
                }
            }
            Item DeleteInstanceResult = _PdmNodeUtilObj.DeleteItem(_Innovator, LatestPdmRelation);
            // The warning names the relation by its display name and appends the converted server
            // error text in parentheses.
            if (DeleteInstanceResult.isError())
            {
                string UserErrorString = GetUserErrorString(DeleteInstanceResult);
                string RelationDisplayName = _ArasUtilObj.GetDisplayName(LatestPdmRelation.InternalItem, _PdmSessionInfoObj.GetCatiaFileType());
                AddMessageToUser("The object \"" + RelationDisplayName + "\" could not be deleted. (" + UserErrorString + ")", MessageType.Warning);
            }
            else
            {
                if (RemoveFromClient)
                {
                    AddCustomTagToResponseXml("relationToDelete", RelationItem.getID());
                    AddMessageToUser("Deleted relation of type \"" + LatestPdmRelation.GetPdmClass() + "\"");
                }
            }
        }
    }
}
