/*
 * Base for the sync node types. It holds the server connection, session info, log and response
 * function element, and caches that element's owner document so subclasses build their response
 * nodes in the same document. AddPdmAttribute writes one name/value pair as an <a name="...">
 * element.
 */
using System.Xml;
using Aras.IOM;

using PwbArasCommon;
using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions
{
    abstract class BaseSynchNode
    {
        protected Innovator _Innovator;
        protected PdmSessionInfo _PdmSessionInfoObj;
        protected XmlElement _ResponseFunctionXmlElement;
        protected XmlDocument _ResponseXmlDocument;
        protected TempFileWriter _Log;
        
            public BaseSynchNode(Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, ref XmlElement ResponseFunctionXmlElement, ref TempFileWriter Log)
        {
             _Innovator = InnovatorObj;
            _PdmSessionInfoObj = PdmSessionInfoObj;
            _ResponseFunctionXmlElement = ResponseFunctionXmlElement;
            // Cached once. Nodes must be created by this owner document, because
            // XmlNode.AppendChild throws when given a node from another document.
            _ResponseXmlDocument = _ResponseFunctionXmlElement.OwnerDocument;
            _Log = Log;
       }
        
        /// <summary>
        /// Appends &lt;a name="Name"&gt;Value&lt;/a&gt; to the given element. The value goes in as
        /// a text node, so markup characters are escaped, not parsed. The ref parameter is never
        /// reassigned.
        /// </summary>
        protected void AddPdmAttribute(string Name, string Value, ref XmlElement XmlElemToAddTo)
        {
            XmlDocument OwnerDocument = _ResponseFunctionXmlElement.OwnerDocument;
            XmlElement AttributeNode = OwnerDocument.CreateElement("a");
            AttributeNode.SetAttribute("name", Name);
            XmlText TextNode = OwnerDocument.CreateTextNode(Value);
            AttributeNode.AppendChild(TextNode);
            XmlElemToAddTo.AppendChild(AttributeNode);
        }

            protected PdmSessionInfo GetSessionInfo()
        {
            return _PdmSessionInfoObj;
        }
    }
}
