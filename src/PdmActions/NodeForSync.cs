/*
 * Extends the base sync node with the source it describes and a shared list of user messages. The
 * source is either the request XML element or an existing PdmNode. The request-element constructor
 * keeps that element and leaves _PdmNode null.
 */
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;

using PwbArasCommon;
using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions
{
    class NodeForSync : BaseSynchNode
    {
        protected XmlElement _RequestNodeXmlElement;
        protected PdmNode _PdmNode;
        protected List<UserMessage> _UserMessages;
            
        public NodeForSync(XmlElement RequestNodeXmlElement, Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, ref XmlElement ResponseFunctionXmlElement, 
                           ref List<UserMessage> UserMessages, ref TempFileWriter Log) :
            base(InnovatorObj, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref Log)
        {
            _RequestNodeXmlElement = RequestNodeXmlElement;
            // The list is stored by reference, not copied. Messages added through this node
            // therefore appear in the caller's list.
            _UserMessages = UserMessages;
        }
        
        /// <summary>
        /// This form keeps PdmNodeObj; the request element stays null.
        /// </summary>
        public NodeForSync(PdmNode PdmNodeObj, Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, ref XmlElement ResponseFunctionXmlElement, 
                           ref List<UserMessage> UserMessages, ref TempFileWriter Log) :
             base(InnovatorObj, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref Log)
        {
            _PdmNode = PdmNodeObj;
            _UserMessages = UserMessages;
        }
    }
}
