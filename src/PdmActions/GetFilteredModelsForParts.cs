/*
 * Handles a request that lists parts, answering with each part, its Part CAD relation and the
 * related CAD model as XML. It reads part keys from the request's o elements and fetches the Part
 * CAD relations of those parts. It then loads the three items of every relation by id and appends
 * them to the response element. Pending user messages are added last, and the response element's
 * owning document is returned.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;
using PwbArasCommon;
using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions
{
    //GetFilteredModelsForParts
    internal class GetFilteredModelsForParts : PdmAction
    {
        //Constructor
        public GetFilteredModelsForParts(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref XmlElement ResponseFunctionXmlElement, ref TempFileWriter Log)
            : base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref Log)
        { }

        //Public methods
        public override XmlDocument PerformAction()
        {
            _Log.WriteLine("GetFilteredModelsForParts.PerformAction");

            //Read Request function
            XmlElement PartToFilExpandXmlElement = _XmlUtilObj.GetFirstChildXmlElement(_RequestFunctionElement, new List<string> { "partToFileInfo", "partToFilePdmTreeInfo" });
            //second option because of whether it is called from the 'filter models by attribute'
            //or by the expand for nplm


            //Check custom expand element
            if (PartToFilExpandXmlElement == null)
            {
                _Log.WriteLine("GetFilteredModelsForParts.PerformAction -> CustomExpandXmlElement == null !");
                // Without either element there is nothing to expand, so the action logs and throws
                // instead of returning an empty response.
                throw new System.ApplicationException("GetFilteredModelsForParts.PerformAction -> CustomExpandXmlElement == null !");
            }

            XmlUtil XmlUtilObj = new XmlUtil();

            //Create part id list
            List<String> partIdList = new List<String>();

            List<XmlElement> partXmlElements = XmlUtilObj.GetChildXmlElements(PartToFilExpandXmlElement, "o");
            foreach (XmlElement partXmlElement in partXmlElements)
            {
                // Each part is identified by the value of the a child whose name matches the
                // session's keyAttribute setting, not necessarily by its id.
                var keyedName = XmlUtilObj.GetFirstXmlNodeValue(partXmlElement, new List<string> { "a" }, "name", _PdmSessionInfoObj.GetSessionInfoDictionary()["keyAttribute"]);
                partIdList.Add(keyedName);
            }

            Item filteredModelsItem = _ArasUtilObj.GetExpandPartCadRelations(_Innovator, partIdList);
            _ArasUtilObj.CheckItem(filteredModelsItem);
            for (int index = 0; index < filteredModelsItem.getItemCount(); index = index + 1)
            {
                Item currentItem = filteredModelsItem.getItemByIndex(index);
                // Each row is a Part CAD relation whose id, source_id and expanded_id point at the
                // relation, the part and the CAD item. Each of these is loaded separately and
                // checked.
                var id = currentItem.getProperty("id");
                var source_id = currentItem.getProperty("source_id");
                var expanded_id = currentItem.getProperty("expanded_id");
                Item partCadObj = _Innovator.getItemById("Part CAD", id);
                _ArasUtilObj.CheckItem(partCadObj,"Object of type Part CAD does not exist.");
                Item partObj = _Innovator.getItemById("Part", source_id);
                _ArasUtilObj.CheckItem(partObj,"Object of type Part does not exist.");
                Item cadObj = _Innovator.getItemById("CAD", expanded_id);
                _ArasUtilObj.CheckItem(cadObj, "Object of type CAD does not exist.");

                PdmObject source = new PdmObject(_Innovator, _PdmSessionInfoObj, ref partObj, ref _ResponseXmlDoc, ref _Log);
                PdmObject expanded = new PdmObject(_Innovator, _PdmSessionInfoObj, ref cadObj, ref _ResponseXmlDoc, ref _Log);
                PdmRelation relation = new PdmRelation(_Innovator, _PdmSessionInfoObj, source, partCadObj, expanded, true, ref _ResponseXmlDoc, ref _Log);

                // Load data is set on the part from both the part and its CAD item before any XML
                // is produced.
                source.SetLoadData(partObj, cadObj);

                // The three elements are appended in source, relation, expanded order for every
                // row, so one part with two models yields six elements and repeats the part.
                _ResponseFunctionXmlElement.AppendChild(source.GetXmlElement());
                _ResponseFunctionXmlElement.AppendChild(relation.GetXmlElement());
                _ResponseFunctionXmlElement.AppendChild(expanded.GetXmlElement());
            }
            AddUserMessagesToResponseXml();
            return _ResponseFunctionXmlElement.OwnerDocument;
        }
    } //end of class GetFilteredModelsForParts
} //end of namespace
