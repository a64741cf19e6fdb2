using System;
using System.Collections.Generic; 
using System.Xml;
using Aras.IOM;

using PwbArasCommon;
using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions
{
    /// <summary>
    /// Purges each requested object on its own. An error on one object becomes a user message and
    /// the loop moves on to the next object.
    /// </summary>
    class DelNewestCadDocGeneration : PdmAction
    {
        public DelNewestCadDocGeneration(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref XmlElement ResponseFunctionXmlElement, ref TempFileWriter Log) :
            base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref Log)
        {
        }

        public override XmlDocument PerformAction()
        {
            _Log.WriteLine("DelNewestCadDocGeneration.PerformAction");
            XmlNodeList ArbObjList = _RequestFunctionElement.SelectNodes("o");
            foreach (XmlNode ArbObjNode in ArbObjList)
            {
                string Obid = _XmlUtilObj.GetNodeValueByXPath(ArbObjNode, "a[@name=\"OBID\"]");
                _Log.WriteLine("DelNewestCadDocGeneration.PerformAction : OBID = [" + Obid + "]");
                string ArbClass = _XmlUtilObj.GetNodeValueByXPath(ArbObjNode, "a[@name=\"Class\"]");
                // The class from the request is mapped to its main class before the item lookup,
                // so the lookup uses the main class name.
                ArbClass = _PdmNodeUtilObj.GetPdmMainClass(ArbClass);
                _Log.WriteLine("DelNewestCadDocGeneration.PerformAction : pdmClass = [" + ArbClass + "]");
                try
                {
                    Item ArbItem = _Innovator.getItemById(ArbClass, Obid);
                    _ArasUtilObj.CheckItem(ArbItem, "Object of type " + ArbClass + " does not exist.");
                    PdmObject SpecObj = new PdmObject(_Innovator, _PdmSessionInfoObj, ref ArbItem, ref _ResponseXmlDoc, ref _Log);
                    Item PurgeResult = SpecObj.Purge();
                    // Throws on a failed purge, so no delete tags and no return marker are written
                    // for that object.
                    _ArasUtilObj.CheckItem(PurgeResult);
                    string CustomMethodInfoStr = SpecObj.CustomMethodInfo;
                    if (!string.IsNullOrEmpty(CustomMethodInfoStr))
                    {
                        AddMessageToUser(CustomMethodInfoStr);
                    }
                    List<string> ChangedObjIds = SpecObj.ListOfChangedObjIds;
                    List<string> ChangedRelIds = SpecObj.ListOfChangedRelIds;
                    List<string> ChangedObjNames = SpecObj.ListOfChangedObjNames;
                    foreach (string ObjId in ChangedObjIds)
                    {
                        AddCustomTagToResponseXml("objectToDelete", ObjId);
                    }
                    foreach (string RelId in ChangedRelIds)
                    {
                        AddCustomTagToResponseXml("relationToDelete", RelId);
                    }
                    foreach (string ObjName in ChangedObjNames)
                    {
                        AddMessageToUser("Deleted PDM object " + ObjName + ".");
                    }
                    // One DELETED_NEWEST_VERSION_OF_FILE return element is appended for each
                    // object that was purged successfully.
                    XmlElement TasklistContentXml = _ResponseXmlDoc.CreateElement("return");
                    _ResponseFunctionXmlElement.AppendChild(TasklistContentXml);
                    XmlText TasklistTextNode = _ResponseXmlDoc.CreateTextNode("DELETED_NEWEST_VERSION_OF_FILE");
                    TasklistContentXml.AppendChild(TasklistTextNode);
                }
                catch (PwbException PwbEx)
                {
                    Item ErrorItem = PwbEx.ErrorItem;
                    if (ErrorItem != null)
                    {
                        AddErrorMessageToUser(ErrorItem);
                    }
                    else
                    {
                        AddMessageToUser(PwbEx.Message, MessageType.Error);
                    }
                }
            }
            return _ResponseXmlDoc;
        }
    }
}
