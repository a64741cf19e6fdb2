/*
 * Creates a new revision for each requested Part or CAD object and returns those new revisions.
 * For every "o" element, PerformAction maps the Class, loads the item by OBID and lets
 * PdmObject.Revise do the work. It then posts one message per object name that PdmObject reports
 * as changed and appends the XML of a PdmObject built on the returned item. A PwbException affects
 * only its own request and becomes a user message.
 */
using Aras.IOM;
using PwbArasCommon;
using PwbServerAddin.Base;
using System;
using System.Xml;

namespace PwbServerAddin.PdmActions
{
    class Revise : PdmAction
    {
        public Revise(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref XmlElement ResponseFunctionXmlElement, ref TempFileWriter Log)
            : base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref Log)
        {
        }

        public override XmlDocument PerformAction()
        {
            _Log.WriteLine("Revise.PerformAction");

            // parse input
            XmlNodeList RequestNodes = _RequestFunctionElement.SelectNodes("o");
            foreach (XmlNode RequestNode in RequestNodes)
            {
                string RequestOBID = _XmlUtilObj.GetNodeValueByXPath(RequestNode, "a[@name=\"OBID\"]");
                _Log.WriteLine("Revise.PerformAction : OBID = [" + RequestOBID + "]");

                string PdmClass = _XmlUtilObj.GetNodeValueByXPath(RequestNode, "a[@name=\"Class\"]");
                PdmClass = _PdmNodeUtilObj.GetPdmMainClass(PdmClass);
                _Log.WriteLine("Revise.PerformAction : PdmClass = [" + PdmClass + "]");

                string PdmMainClass = _PdmNodeUtilObj.GetPdmMainClass(PdmClass);
                // Any other class is skipped silently, with nothing added to the response.
                bool RequestClsValid = PdmMainClass == "Part" 
                                    || PdmMainClass == "CAD";

                if (RequestClsValid)
                {
                    try
                    {
                        Item RequestObject = _Innovator.getItemById(PdmClass, RequestOBID );
                        _ArasUtilObj.CheckItem(RequestObject, "Object of type " + PdmClass + " does not exist.");
                        PdmObject RequestPdmObj = new PdmObject(_Innovator, _PdmSessionInfoObj, ref RequestObject, ref _ResponseXmlDoc, ref _Log);
                        // Taken before Revise so the log line names the object as it was before
                        // revising.
                        string WorkerPdmObjectName = RequestPdmObj.GetIdentifyingName(true);
                        Item NewRevisedItem = RequestPdmObj.Revise();
                        _ArasUtilObj.CheckItem(NewRevisedItem);

                        foreach (string ChangedObjName in RequestPdmObj.ListOfChangedObjNames)
                        {
                            AddMessageToUser("Revised PDM object \"" + ChangedObjName + "\".");
                        }

                        // The response describes the new revision, built from the item Revise
                        // returned, not the requested object.
                        PdmObject ResultPdmObj = new PdmObject(_Innovator, _PdmSessionInfoObj,  ref NewRevisedItem, ref  _ResponseXmlDoc, ref _Log);
                        _ResponseFunctionXmlElement.AppendChild(ResultPdmObj.GetXmlElement());

                        _Log.WriteLine("Revise.PerformAction -> '" + WorkerPdmObjectName + "'");
                    }
                    catch (PwbException e)
                    {
                        Item ErrorIt = e.ErrorItem;
                        if (ErrorIt != null)
                        {
                            AddErrorMessageToUser(ErrorIt);
                        }
                        else
                        {
                            AddMessageToUser(e.Message, MessageType.Error);
                        }
                    }
                }

            }
            return _ResponseXmlDoc;
        }
    }
}
