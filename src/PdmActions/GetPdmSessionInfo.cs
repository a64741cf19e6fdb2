/*
 * Answers a session-info request. It appends one PDM object element to the response and adds to
 * it, as PDM attributes, every key/value pair of the current session's info dictionary.
 */
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;

using PwbArasCommon;
using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions
{
    class GetPdmSessionInfo : PdmAction
    {
        public GetPdmSessionInfo(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref XmlElement ResponseFunctionXmlElement, ref TempFileWriter Log)
            :
            base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref Log)
        {
        }

        public override XmlDocument PerformAction()
        {
            _Log.WriteLine("GetPdmSessionInfoAction.PerformAction");
            PdmObject SessionInfoPdmObj = new PdmObject(ref _ResponseXmlDoc);
            XmlElement SessionInfoXmlElement = SessionInfoPdmObj.GetXmlElement();
            _ResponseFunctionXmlElement.AppendChild(SessionInfoXmlElement);
            // GetSessionInfo throws a PwbException when no session info is held. Nothing here
            // catches it, so the action fails instead of returning an empty object.
            IDictionary<string, string> InfoDic = GetSessionInfo().GetSessionInfoDictionary();
            foreach (KeyValuePair<string, string> KVPair in InfoDic)
            {
                SessionInfoPdmObj.AddPdmAttribute(KVPair.Key, KVPair.Value);
            }
            return _ResponseXmlDoc;
        }
    }
}
