/*
 * Purges the newest generation of one or more PDM objects named in a request. For each <o> child
 * it reads OBID and Class, maps the class to its main class, loads the item and calls
 * PdmObject.Purge. It then reports into the shared response document: ids of objects and relations
 * the client should drop, one message per deleted object name, any custom method info, and a
 * return marker. A PwbException becomes an error message for that object only, and the loop goes
 * on with the next object.
 */
using System;
using System.Collections.Generic; 
using System.Xml;
using Aras.IOM;

using PwbArasCommon;
using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions
{
    class DelNewestCadDocGeneration : PdmAction
    {
        public DelNewestCadDocGeneration(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref XmlElement ResponseFunctionXmlElement, ref TempFileWriter Log) :
            base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref Log)
        {
        }

        public override XmlDocument PerformAction()
        {
            _Log.WriteLine("DelNewestCadDocGeneration.PerformAction");
            // Only direct <o> children are selected. With none, the response document is returned
            // unchanged.
            XmlNodeList ObjectNodeList = _RequestFunctionElement.SelectNodes("o");
            foreach (XmlNode ObjectNode in ObjectNodeList)
            {
                string Obid = _XmlUtilObj.GetNodeValueByXPath(ObjectNode, "a[@name=\"OBID\"]");
                _Log.WriteLine("DelNewestCadDocGeneration.PerformAction : OBID = [" + Obid + "]");
                string PdmClass = _XmlUtilObj.GetNodeValueByXPath(ObjectNode, "a[@name=\"Class\"]");
                // The class read from the request is replaced by its main class, and that class is
                // used for the item lookup.
                PdmClass = _PdmNodeUtilObj.GetPdmMainClass(PdmClass);
                _Log.WriteLine("DelNewestCadDocGeneration.PerformAction : pdmClass = [" + PdmClass + "]");
                try
                {
                    Item ObjectItem = _Innovator.getItemById(PdmClass, Obid);
                    _ArasUtilObj.CheckItem(ObjectItem, "Object of type " + PdmClass + " does not exist.");
                    PdmObject PdmObj = new PdmObject(_Innovator, _PdmSessionInfoObj, ref ObjectItem, ref _ResponseXmlDoc, ref _Log);
                    // If the purge check throws, nothing further is added for this object.
                    // CustomMethodInfo and the changed-id lists are read only after it passes.
                    Item PurgeResult = PdmObj.Purge();
                    _ArasUtilObj.CheckItem(PurgeResult);
                    string CustomMethodInfoStr = PdmObj.CustomMethodInfo;
                    if (!string.IsNullOrEmpty(CustomMethodInfoStr))
                    {
                        AddMessageToUser(CustomMethodInfoStr);
                    }
                    List<string> ChangedObjIds = PdmObj.ListOfChangedObjIds;
                    List<string> ChangedRelIds = PdmObj.ListOfChangedRelIds;
                    List<string> ChangedObjNames = PdmObj.ListOfChangedObjNames;
                    foreach (string ObjId in ChangedObjIds)
                    {
                        // Each id becomes its own <objectToDelete> element directly under the
                        // response function element, through the two-argument overload. Duplicate
                        // ids give duplicate tags.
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
                    // One <return> element is added per object that got this far, so a request
                    // with three successful objects yields three of them.
                    XmlElement ReturnXmlElement = _ResponseXmlDoc.CreateElement("return");
                    _ResponseFunctionXmlElement.AppendChild(ReturnXmlElement);
                    XmlText ReturnTextNode = _ResponseXmlDoc.CreateTextNode("DELETED_NEWEST_VERSION_OF_FILE");
                    ReturnXmlElement.AppendChild(ReturnTextNode);
                }
                catch (PwbException PwbEx)
                {
                    // If the exception carries a server error item, that item's error string is
                    // shown. Otherwise the exception message is shown. Exceptions of other types
                    // are not caught here and leave the loop.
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
            // Returns the owner document of the response element given to the constructor, now
            // holding all additions.
            return _ResponseXmlDoc;
        }
    }
}
