/*
 * Fallback request action that rejects the requested function as unknown, logging its name and
 * then throwing.
 */
using System;
using System.Xml;
using Aras.IOM;
using PwbArasCommon;
using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions
{
    class DefaultAction : PdmAction
    {
        public DefaultAction(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj,
                             ref XmlElement ResponseFunctionXmlElement, ref TempFileWriter Log)
            : base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref Log)
        {
        }

        public override XmlDocument PerformAction()
        {
            string FunktionName = _RequestFunctionElement.GetAttribute("name");
            _Log.WriteLine("DefaultAction.PerformAction -> unknown function'" + FunktionName + "'");
            // The name comes from the request element's name attribute; the ApplicationException
            // propagates to the caller instead of returning a response document.
            throw new ApplicationException("DefaultAction.PerformAction -> unknown function '" + FunktionName + "'");
        }
    }
}
