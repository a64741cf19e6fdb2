/*
 * Answers a logout request without any call to the server. It appends a status element with
 * success="true", a code element and a message element to the response function element. All three
 * values are fixed strings, so every call reports the same successful logout.
 */
namespace PwbServerAddin.PdmActions
{
    using Aras.IOM;
    using PwbArasCommon;
    using PwbServerAddin.Base;
    using System.Xml;

    /// <summary>Class Logout</summary>
    internal class Logout : PdmAction
    {
        /// <summary>Initializes a new instance of the <see cref="Logout" /> class.</summary>
        /// <param name="InnovatorObj">The innovator object.</param>
        /// <param name="RequestFunctionElement">The request function element.</param>
        /// <param name="PdmSessionInfoObj">The PDM session info object.</param>
        /// <param name="ResponseFunctionXmlElement">The response function XML element.</param>
        /// <param name="Log">Temporary File StreamWriter</param>
        public Logout(
            Innovator InnovatorObj,
            XmlElement RequestFunctionElement,
            PdmSessionInfo PdmSessionInfoObj,
            ref XmlElement ResponseFunctionXmlElement,
            ref TempFileWriter Log)
            : base(
                InnovatorObj,
                RequestFunctionElement,
                PdmSessionInfoObj,
                ref ResponseFunctionXmlElement,
                ref Log)
        {
        }

        /// <summary>Performs the action.</summary>
        /// <returns></returns>
        public override XmlDocument PerformAction()
        {
            _Log.WriteLine(
                "LogoutAction.Logout");

            string msg = "true";
            string code = "xxx";
            string message = "Logout from Aras Innovator successful.";

            // The elements are created by the shared response document, which must own any node
            // appended to its function element; the whole document is returned.
            XmlElement xmlStatus = _ResponseXmlDoc.CreateElement("status");
            xmlStatus.SetAttribute("success", msg);
            _ResponseFunctionXmlElement.AppendChild(xmlStatus);

            XmlElement xmlCode = _ResponseXmlDoc.CreateElement("code");
            _ResponseFunctionXmlElement.AppendChild(xmlCode);
            XmlText xmlCodeText = _ResponseXmlDoc.CreateTextNode(code);
            xmlCode.AppendChild(xmlCodeText);

            XmlElement xmlMessage = _ResponseXmlDoc.CreateElement("message");
            _ResponseFunctionXmlElement.AppendChild(xmlMessage);
            XmlText xmlMessageText = _ResponseXmlDoc.CreateTextNode(message);
            xmlMessage.AppendChild(xmlMessageText);
            return _ResponseXmlDoc;
        }
    }
}
