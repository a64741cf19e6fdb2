namespace PwbServerAddin.PdmActions
{
    using Aras.IOM;
    using PwbArasCommon;
    using PwbServerAddin.Base;
    using System.Xml;

    /// <summary>Class Login</summary>
    internal class Login : PdmAction
    {
        /// <summary>Initializes a new instance of the <see cref="Login" /> class.</summary>
        /// <param name="InnovatorObj">The innovator object.</param>
        /// <param name="RequestFunctionElement">The request function element.</param>
        /// <param name="PdmSessionInfoObj">The PDM session info object.</param>
        /// <param name="ResponseFunctionXmlElement">The response function XML element.</param>
        /// <param name="Log">Temporary File StreamWriter</param>
        public Login(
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
                "PwbServer.Login");
            // Login builds a new document rather than writing into the shared response, and it
            // always reports success without checking anything.
            XmlDocument ResultDoc = new XmlDocument();
            XmlElement LoginElement = ResultDoc.CreateElement(
                "login");
            ResultDoc.AppendChild(
                LoginElement);
            LoginElement.SetAttribute(
                "system",
                "Aras");
            XmlElement LoginResult = ResultDoc.CreateElement(
                "status");
            LoginElement.AppendChild(
                LoginResult);
            LoginResult.SetAttribute(
                "success",
                "true");
            return ResultDoc;
        }
    }
}
