/*
 * Runs saved searches named in the request and writes the items they find into the response. For
 * each "o" element, PerformAction loads the item given by OBID and mapped Class, replays the AML
 * stored in its "criteria" property through ExecuteSavedQuery and ExecuteQuery, and wraps every
 * hit in a PdmObject whose XML it appends. When nothing matches it appends a "return" element
 * holding NO_OBJECTS_FOUND instead. The other public methods read, create, update and run
 * SavedSearch items by label, and each of them writes criteria through AddUpdateCriteriaToItem.
 * CriteriaValue carries a property name and value, and Criteria adds a condition.
 */
using Aras.IOM;
using System.Collections.Generic;
using System.Xml;
using PwbArasCommon;
using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions
{
    class Execute : PdmAction
    {
        /// <summary>
        /// Name and value pair used to override property values in a stored query; it carries no
        /// condition, so only values are set with it.
        /// </summary>
        public class CriteriaValue
        {
            private string _PropertyName;
            private string _SearchValue;

            public CriteriaValue(string propertyName, string searchValue)
            {
                _PropertyName = propertyName;
                _SearchValue = searchValue;
            }

            public string PropertyName
            {
                get
                {
                    return _PropertyName;
                }
                set
                {
                    _PropertyName = value;
                }
            }

            public string SearchValue
            {
                get
                {
                    return _SearchValue;
                }
                set
                {
                    _SearchValue = value;
                }
            }
        }

        /// <summary>
        /// Adds the comparison condition that AddUpdateCriteriaToItem passes to
        /// setPropertyCondition alongside the value.
        /// </summary>
        public class Criteria : CriteriaValue
        {
            private string _Condition;

            public string Condition
            {
                get
                {
                    return _Condition;
                }
                set
                {
                    _Condition = value;
                }
            }

            public Criteria(string propertyName, string searchValue, string condition)
                : base(propertyName, searchValue)
            {
                _Condition = condition;
            }
        }

        public Execute(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref XmlElement ResponseFunctionXmlElement, ref TempFileWriter Log)
            : base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref Log)
        {
        }
        public override System.Xml.XmlDocument PerformAction()
        {
            _Log.WriteLine("Execute.PerformAction");

            // parse input
            XmlNodeList RequestNodes = _RequestFunctionElement.SelectNodes("o");
            foreach (XmlNode RequestNode in RequestNodes)
            {
                string RequestOBID = _XmlUtilObj.GetNodeValueByXPath(RequestNode, "a[@name=\"OBID\"]");
                _Log.WriteLine("Promote.PerformAction : OBID = [" + RequestOBID + "]");

                string PdmClass = _XmlUtilObj.GetNodeValueByXPath(RequestNode, "a[@name=\"Class\"]");
                PdmClass = _PdmNodeUtilObj.GetPdmMainClass(PdmClass);
                _Log.WriteLine("Promote.PerformAction : PdmClass = [" + PdmClass + "]");

                string PdmMainClass = _PdmNodeUtilObj.GetPdmMainClass(PdmClass);
                // A class that maps to an empty string is skipped with no response entry and no
                // message.
                bool RequestClsValid = PdmMainClass != "";

                if (RequestClsValid)
                {
                    // Only PwbException is turned into a user message, so one failing request does
                    // not stop the others; any other exception leaves PerformAction and reaches
                    // PwbServer, which logs and rethrows it.
                    try
                    {
                        // execute the saved query
                        Item SavedQuery = _Innovator.getItemById(PdmClass, RequestOBID);
                        // The requested object is itself the saved search; it is looked up under
                        // the mapped class, not under the type "SavedSearch".
                        _ArasUtilObj.CheckItem(SavedQuery);
                        ICollection<Item> ResultItems = ExecuteSavedQuery(SavedQuery);

                        ICollection<PdmObject> ResultPdmObjects = GetResultObjectList(ResultItems);
                        if (ResultPdmObjects != null && ResultPdmObjects.Count > 0)
                        {
                            // fill the response with the objects we find
                            if (_PdmSessionInfoObj.IsPreLoadPdmNodeData())
                            {
                                // Preloading runs once over the whole result set, before any XML
                                // is built from it.
                                _ArasUtilObj.PreLoadData(_Innovator, _PdmSessionInfoObj, ResultPdmObjects);
                            }
                            foreach (PdmObject PdmObj in ResultPdmObjects)
                            {
                                _ResponseFunctionXmlElement.AppendChild(PdmObj.GetXmlElement());
                            }
                        }
                        else
                        {
                            // create the response for existing object null
                            XmlElement ResponseReturn = _ResponseXmlDoc.CreateElement("return");
                            _ResponseFunctionXmlElement.AppendChild(ResponseReturn);
                            XmlText ResponseValue = _ResponseXmlDoc.CreateTextNode("NO_OBJECTS_FOUND");
                            ResponseReturn.AppendChild(ResponseValue);
                        }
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

        /// <summary>
        /// Wraps each result item in a PdmObject that shares this action's response document and
        /// log, keeping the order of the query result.
        /// </summary>
        private ICollection<PdmObject> GetResultObjectList(ICollection<Item> ResultItems)
        {
            List<PdmObject> ResultList = new List<PdmObject>();
            foreach (Item ResultItem in ResultItems)
            {
                Item LoopItem = ResultItem;
                PdmObject NewPdmObj = new PdmObject(_Innovator, GetSessionInfo(), ref LoopItem, ref _ResponseXmlDoc, ref _Log);
                ResultList.Add(NewPdmObj );
            }

            return ResultList;
        }
        
        /// <summary>
        /// Returns the first item matching the query name.
        /// </summary>
        public Item GetSavedQueryItem(string QueryName)
        {
            Item GetSS = _Innovator.newItem("SavedSearch", "get");
            GetSS.setProperty("label", QueryName);
            Item ResultItem = GetSS.apply();
            _ArasUtilObj.CheckItem(ResultItem);
            return ResultItem;
        }
        /// <summary>
        /// Turns a stored search into Criteria: each child node of the loaded AML's root element
        /// gives one entry, named after the node, with the value and condition read back for that
        /// name. A missing search, or one that comes back as an error, gives an empty collection.
        /// </summary>
        public ICollection<Criteria> GetSavedQuery(string QueryName)
        {
            List <Criteria> ResultList = new  List <Criteria>();
            Item ResultItem = GetSavedQueryItem(QueryName);

            if (ResultItem != null && !ResultItem.isError())
            {
                // parse the XML criteria
                Item CriteriaForTypeWorker = _Innovator.newItem();
                CriteriaForTypeWorker.loadAML(ResultItem.getProperty("criteria"));

                foreach (XmlNode LoopNode in CriteriaForTypeWorker.dom.DocumentElement.ChildNodes)
                {
                    Criteria NewCriteria = new Criteria(LoopNode.Name, CriteriaForTypeWorker.getProperty(LoopNode.Name), CriteriaForTypeWorker.getPropertyCondition(LoopNode.Name));
                    ResultList.Add(NewCriteria);
                }
            }
            return ResultList;
        }
        /// <summary>
        /// QueryAttributes are copied onto the new SavedSearch first, so its "itname" property can
        /// come from them. The criteria are then written onto an empty get item of that type, and
        /// that item's AML text is stored as "criteria". A null or error result throws
        /// PwbException.
        /// </summary>
        public Item SaveQuery(string QueryName, IDictionary<string, string> QueryAttributes, ICollection<Criteria> InputCriteria)
        {
            Item AddSavedQueryItem = _Innovator.newItem("SavedSearch", "add");
            AddSavedQueryItem.setProperty("label", QueryName);
            foreach (KeyValuePair<string, string> QueryAttribute in QueryAttributes)
            {
                AddSavedQueryItem.setProperty(QueryAttribute.Key, QueryAttribute.Value);
            }

            Item CriteriaForTypeWorker = _Innovator.newItem(AddSavedQueryItem.getProperty("itname"), "get");
            AddUpdateCriteriaToItem(InputCriteria, ref CriteriaForTypeWorker);

            AddSavedQueryItem.setProperty("criteria", CriteriaForTypeWorker.ToString());
            Item ResultItem = AddSavedQueryItem.apply();
            if (ResultItem == null || ResultItem.isError())
            {
                throw new PwbException("Error creating SavedQuery");
            }
            return ResultItem;
        }
        public ICollection<Item> ExecuteSavedQuery(Item SavedQuery)
        {
            return ExecuteSavedQuery(SavedQuery, null);
        }
        /// <summary>
        /// InputCriteria may be null, in which case the stored query runs unchanged; otherwise each
        /// entry sets the value of the property with the same name on the loaded query before it
        /// runs.
        /// </summary>
        public ICollection<Item> ExecuteSavedQuery(Item SavedQuery, ICollection <CriteriaValue> InputCriteria)
        {
            Item QueryItem = _Innovator.newItem();
            QueryItem.loadAML(SavedQuery.getProperty("criteria"));
            if (InputCriteria != null)
            {
                foreach (CriteriaValue Criterium in InputCriteria)
                {
                    QueryItem.setProperty(Criterium.PropertyName, Criterium.SearchValue);
                }
            }
            return ExecuteQuery(QueryItem);
        }
        /// <summary>
        /// Unlike ExecuteSavedQuery, nothing stored is loaded here: a fresh get on ItemType is
        /// filtered only by the values and conditions in InputCriteria.
        /// </summary>
        public ICollection<Item> ExecuteAdHocQuery(string ItemType, ICollection<Criteria> InputCriteria)
        {
            Item QueryItem = _Innovator.newItem(ItemType, "get");
            AddUpdateCriteriaToItem(InputCriteria, ref QueryItem);

            return ExecuteQuery(QueryItem);
        }
        /// <summary>
        /// Unlike SaveQuery, the criteria worker starts from the stored AML and is typed by
        /// "itname" via setType, so existing criteria stay and only the properties named in
        /// InputCriteria change. The update result is returned unchecked, so callers must test
        /// isError themselves.
        /// </summary>
        public Item UpdateSavedQuery(string QueryName, IDictionary<string, string> QueryAttributes, ICollection<Criteria> InputCriteria)
        {
            Item GetSavedQueryItem = _Innovator.newItem("SavedSearch", "get");
            GetSavedQueryItem.setProperty("label", QueryName);
            Item SavedQuery = GetSavedQueryItem.apply();
            if (SavedQuery.isError())
            {
                throw new PwbException("SavedSearchr: " + QueryName + " does not exist");
            }

            foreach (KeyValuePair<string, string> QueryAttribute in QueryAttributes)
            {
                SavedQuery.setProperty(QueryAttribute.Key, QueryAttribute.Value);
            }

            Item CriteriaForTypeWorker = _Innovator.newItem();
            CriteriaForTypeWorker.loadAML(SavedQuery.getProperty("criteria"));
            CriteriaForTypeWorker.setType(SavedQuery.getProperty("itname"));
            AddUpdateCriteriaToItem(InputCriteria, ref CriteriaForTypeWorker);

            SavedQuery.setProperty("criteria", CriteriaForTypeWorker.ToString());

            // The update is applied to the item while it is locked, between LockItem and
            // UnlockItem.
            _ArasUtilObj.LockItem(_Innovator, SavedQuery);
            Item UpdateResult = SavedQuery.apply("update");
            // The lock is given back whether the update worked or not.
            _ArasUtilObj.UnlockItem(_Innovator, "SavedSearch", SavedQuery.getID());
            return UpdateResult;
        }

        /// <summary>
        /// Sets value and condition for each criterion in collection order, so a later entry for
        /// the same property overwrites an earlier one; InputCriteria must not be null here.
        /// </summary>
        private void AddUpdateCriteriaToItem(ICollection<Criteria> InputCriteria, ref Item ItemObj)
        {
            foreach (Criteria Crit in InputCriteria)
            {
                ItemObj.setProperty(Crit.PropertyName, Crit.SearchValue);
                ItemObj.setPropertyCondition(Crit.PropertyName, Crit.Condition);
            }
        }
        /// <summary>
        /// Turns an apply result into a list, whether the server returns a collection or a single
        /// item.
        /// </summary>
        private List<Item> ExecuteQuery(Item ItemObject)
        {
            Item ExecQueryResult = ItemObject.apply();
                
            // Errors with any other code fall through to CheckItem below.
            if (ExecQueryResult.isError() && ExecQueryResult.getErrorCode() == "0")
            {
                // there are no matches!
                return new List<Item>(0);
            }

            _ArasUtilObj.CheckItem(ExecQueryResult);
            List<Item> ResultList;
            // For example, three matches arrive as a collection and give a list of three, while
            // one match can arrive as a single item and gives a list of one.
            if (ExecQueryResult.isCollection())
            {
                ResultList = new List<Item>(ExecQueryResult.getItemCount());
                for (int LoopCount = 0; LoopCount < ExecQueryResult.getItemCount(); LoopCount++)
                {
                    ResultList.Add(ExecQueryResult.getItemByIndex(LoopCount));
                }
            }
            else
            {
                ResultList = new List<Item>(1);
                ResultList.Add(ExecQueryResult);
            }
            return ResultList;
        }
    }
}
