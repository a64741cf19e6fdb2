/*
 * Runs a search request as an AML get built from the request XML. The class in the first o/a
 * element selects the main item type, and a sub-class becomes a classification condition. Each
 * non-empty o/d/a attribute becomes a "like" condition, and item-typed properties are matched on
 * the referenced item's keyed_name. With onlyCount="true" only a count message is returned;
 * otherwise each result is wrapped as a PdmObject, optionally preloaded in bulk, and appended to
 * the response, or NO_OBJECTS_FOUND is returned.
 */
namespace PwbServerAddin.PdmActions
{
    using Aras.IOM;
    using PwbArasCommon;
    using PwbServerAddin.Base;
    using System;
    using System.Collections.Generic;
    using System.Xml;

    /// <summary>Class Query</summary>
    internal class Query : PdmAction
    {
        /// <summary>
        /// Set from the onlyCount attribute and never reset, so it holds for the lifetime of this
        /// action instance.
        /// </summary>
        private Boolean m_OnlyCount;

        /// <summary>Initializes a new instance of the <see cref="Query" /> class.</summary>
        /// <param name="InnovatorObj">The innovator object.</param>
        /// <param name="RequestFunctionElement">The request function element.</param>
        /// <param name="PdmSessionInfoObj">The PDM session info object.</param>
        /// <param name="ResponseFunctionXmlElement">The response function XML element.</param>
        /// <param name="Log">Temporary File StreamWriter</param>
        public Query(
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
        /// <exception cref="PwbArasCommon.PwbException"> query has wrong structure</exception>
        public override XmlDocument PerformAction()
        {
            _Log.WriteLine(
                "Query.PerformAction");

            Item ResultItem = _Innovator.newItem();

            #region create query
            String QueryString = "";

            String OrderBy = "";
            String Condition = "";
            // Any "generation" element in the request sorts the results by generation and adds an
            // "id is not null" condition.
            if (_XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, "generation") != null)
            {
                OrderBy = "orderBy='generation'";
                Condition = "<id condition='is not'>null</id>";
            }
            XmlNodeList QList = _RequestFunctionElement.SelectNodes("o");
            // Exactly one "o" element is accepted; zero or several throw PwbException.
            if (QList.Count != 1)
            {
                throw new PwbArasCommon.PwbException("Query.PerformAction -> Nodes.Count == " + QList.Count + " != 1 !");
            }
            XmlElement QTag = (XmlElement)QList[0];
            String OnlyOnCount = QTag.GetAttribute("onlyCount");
            if (OnlyOnCount == "true")
            {
                m_OnlyCount = true;
            }

            String QClass = _XmlUtilObj.GetFirstXmlNodeValue(
                _RequestFunctionElement,
                new List<string>() { "o", "a" });
            String TypeNameRelevant = _PdmNodeUtilObj.GetPdmMainClass(
                QClass);

            // Type names and values are escaped with SecurityElement.Escape, and field names are
            // encoded as XML names, before they go into the AML string.
            QueryString += "<Item type='" + System.Security.SecurityElement.Escape(TypeNameRelevant) + "' action='get' " + OrderBy + ">";
            QueryString += Condition;

            // A client class that differs from its main class carries a sub-class, which must
            // equal the classification.
            if (TypeNameRelevant != QClass)
            {
                string SubClass = _PdmNodeUtilObj.GetPdmSubClass(QClass);
                QueryString += "<classification condition='eq'>" + System.Security.SecurityElement.Escape(SubClass) +
                               "</classification>";
            }
            List<XmlElement> AttrList = _XmlUtilObj.GetChildXmlElements(
                _RequestFunctionElement,
                new List<string>() { "o", "d", "a" });

            PdmTypeInfo ti = _PdmSessionInfoObj.GetTypeInfo();
            foreach (XmlElement item in AttrList)
            {
                string FieldName = item.GetAttribute("name"); ;
                string FieldTag = XmlConvert.EncodeLocalName(FieldName);
                string FieldValue = System.Security.SecurityElement.Escape(item.InnerText);
                // An empty value adds no condition, so a blank attribute does not narrow the
                // search.
                if (!string.IsNullOrEmpty(FieldValue))
                {
                    // An item property P whose data source is type T, with value X*, becomes
                    // <P><Item type='T' action='get'><keyed_name
                    // condition='like'>X*</keyed_name></Item></P>. A plain property "name" with
                    // value "A*" becomes <name condition='like'>A*</name>.
                    if (ti.IsItemProperty(_Innovator, TypeNameRelevant, FieldName))
                    {
                        string sourceType = ti.GetPropertyDataSourceType(_Innovator, TypeNameRelevant, FieldName);

                        QueryString += "<" + FieldTag + ">";
                        QueryString += "<Item type='" + System.Security.SecurityElement.Escape(sourceType) + "' action='get'>";
                        QueryString += "<keyed_name condition='like'>" + FieldValue + "</keyed_name>";
                        QueryString += "</Item>";
                        QueryString += "</" + FieldTag + ">";
                    }
                    else
                    {
                        QueryString += "<" + FieldTag + " condition='like'>" + FieldValue + "</" + FieldTag + ">";
                    }
                }
            }

            QueryString += "</Item>";
            #endregion create query

            _Log.WriteLine(
                "PwbServer.Query -> AmlString:'" + QueryString + "'");

            ResultItem.loadAML(
                QueryString);

            Item ResultOfQuery = ResultItem.apply();

            // An error whose code is "0" is not reported here and continues to the result handling
            // below.
            if (ResultOfQuery.isError() && (ResultOfQuery.getErrorCode() != "0"))
            {
                AddErrorMessageToUser(ResultOfQuery);
                return _ResponseXmlDoc;
            }

            if (m_OnlyCount)
            {
                // In count mode the number goes to the user as a message, and no items are
                // appended.
                int NumOfResults = ResultOfQuery.getItemCount();
                if (NumOfResults == 1)
                {
                    AddMessageToUser(
                        "Found " + NumOfResults + " item which matches the query criteria.");
                }
                else
                {
                    AddMessageToUser(
                        "Found " + NumOfResults + " items which match the query criteria.");
                }
                return _ResponseXmlDoc;
            }
            List<PdmObject> ResultObjectList = GetResultObjectList(
                ResultOfQuery);
            if (ResultObjectList.Count > 0)
            {

                // Bulk preloading, when the session asks for it, runs on the whole list before any
                // element is built.
                if (_PdmSessionInfoObj.IsPreLoadPdmNodeData())
                {

                    //preload in bulk
                    _ArasUtilObj.PreLoadData(_Innovator, _PdmSessionInfoObj, ResultObjectList);

                }



                foreach (PdmObject item in ResultObjectList)
                {
                    _ResponseFunctionXmlElement.AppendChild(
                        item.GetXmlElement());
                }
            }
            else
            {
                // An empty result is reported as a "return" element with the text NO_OBJECTS_FOUND
                // rather than as an error.
                XmlElement NoResultNode = this._ResponseXmlDoc.CreateElement("return");
                this._ResponseFunctionXmlElement.AppendChild(NoResultNode);
                XmlText ResultText = _ResponseXmlDoc.CreateTextNode("NO_OBJECTS_FOUND");
                NoResultNode.AppendChild(ResultText);
            }
            return _ResponseXmlDoc;
        }

        /// <summary>
        /// Wraps each result item, in server order, as a PdmObject that shares this action's
        /// response document and log.
        /// </summary>
        private List<PdmObject> GetResultObjectList(
            Item ResultItem)
        {
            Int32 ItemCount = ResultItem.getItemCount();
            List<PdmObject> ResultObjectList = new List<PdmObject>(ItemCount);   // Create the list and set the initial capacity
            for (int ii = 0; ii < ItemCount; ii++)
            {
                Item ItemResult = ResultItem.getItemByIndex(
                    ii);
                PdmObject PdmNode = new PdmObject(
                    _Innovator,
                    GetSessionInfo(),
                    ref ItemResult,
                    ref _ResponseXmlDoc,
                    ref _Log);
                ResultObjectList.Add(
                    PdmNode);
            }
            return ResultObjectList;
        }
    }
}
