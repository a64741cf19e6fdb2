/*
 * Appends a relationToDelete element holding a relation id directly under the given response
 * element, adding a new element on every call. This matches the output of PdmAction's two-argument
 * AddCustomTagToResponseXml.
 */
using System.Xml;
using Aras.IOM;
using PwbArasCommon;

using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions
{
    class SyncPdmUtil
    {
        public void AddRelationToRemoveAtClient(string RelIdToRemove, ref XmlElement ResponseFunctionXmlElement)
        {   
            XmlDocument OwnerDocument = ResponseFunctionXmlElement.OwnerDocument;
            XmlElement MessageXmlElement = OwnerDocument.CreateElement("relationToDelete");
            ResponseFunctionXmlElement.AppendChild(MessageXmlElement);
            XmlText TextNode = OwnerDocument.CreateTextNode(RelIdToRemove);
            MessageXmlElement.AppendChild(TextNode);
}

    }
}
