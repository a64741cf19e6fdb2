/*
 * Queries related items from an Aras Innovator server by building get requests, either through the
 * IOM item API or as hand-written AML. Single-level expansion queries one relationship type by its
 * source_id or related_id and turns the result into a list. The lookup helpers then scan that list
 * for one item, or for a related item with a given id. Multi-level expansion nests relationship
 * gets inside each related item to a fixed depth. ExpandAll batches many source/relationship pairs
 * into one AML request and groups the rows by source id. Error code "0" is read as an empty result
 * and other errors throw PwbException, except in ExpandMultiLevel, which returns the server reply
 * as it is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using Aras.IOM; 
namespace PwbServerAddin.Base
{
    internal class ExpandUtil
    {
        /// <summary>
        /// Pairs one source item id with the relationship type to query for it in ExpandAll.
        /// </summary>
        public class ExpandInput
        {
            public string SourceId;
            public string RelationType;
        }
      
        /// <summary>
        /// Same as the overload below; any message about several matches goes into a local string
        /// that is then discarded.
        /// </summary>
        public Item GetSingleRelatedItem(Innovator InnovatorObj, string SourceObjectKey, string RelationClass)
        {
            string Info = "";
            return this.GetSingleRelatedItem(InnovatorObj, SourceObjectKey, RelationClass, ref Info);
        }

        /// <summary>
        /// Returns the first relationship item of RelationClass whose source_id is SourceObjectKey,
        /// or null if there is none. When more than one matches, Information is overwritten with a
        /// count message unless the caller passed null, so passing null suppresses it. With exactly
        /// one match, Information is left as given.
        /// </summary>
        public Item GetSingleRelatedItem(Innovator InnovatorObj, string SourceObjectKey, string RelationClass, ref string Information)
        {
            List<Item> relatedItems = this.GetRelatedItems(InnovatorObj, SourceObjectKey, RelationClass);
            if(relatedItems.Count == 0)
            {
                return null;
            }
            if (relatedItems.Count > 1 && Information != null)
            {
                Information = "ExpandUtil.GetRelatedItems -> GetSingleRelatedItem == " + relatedItems.Count + " > 1 !";
            }
            return relatedItems[0];
        }

        /// <summary>
        /// Scans the source's left-to-right relationships for one whose related item has the given
        /// id. For example, with relations to items A and B, asking for B's id sets the two ref
        /// arguments to that relation and to B, and returns true. It stops at the first match; with
        /// no match it returns false and leaves both ref arguments unchanged.
        /// </summary>
        public bool GetRelatedObjectWithId(Innovator InnovatorObj, string SourceObjectKey, string RelationClass, string Id, ref Item RelationItem, ref Item ObjectItem)
        {
            List<Item> relatedItems = this.GetRelatedItems(InnovatorObj, SourceObjectKey, RelationClass);

            foreach(Item relationItem in relatedItems)
            {
                Item objectItem = relationItem.getRelatedItem();

                if (objectItem != null && objectItem.getID() == Id)
                {
                    RelationItem = relationItem;
                    ObjectItem = objectItem;
                    return true;
                }

            }

            return false;
        }

        /// <summary>
        /// Expands from the source side, that is, by source_id.
        /// </summary>
        public List<Item> GetRelatedItems(Innovator InnovatorObj, string SourceObjectKey, string RelationClass)
        {
            return this.GetRelatedItems(InnovatorObj, SourceObjectKey, RelationClass, true);
        }

        public List<Item> GetRelatedItems(Innovator InnovatorObj, string SourceObjectKey, string RelationClass, bool IsLeftToRight)
        {

            // Null here means the server reported error code "0", which becomes an empty list
            // rather than null.
            Item resultItem = this.ExpandSingleLevel(InnovatorObj, SourceObjectKey, RelationClass, null, IsLeftToRight);

            if (resultItem == null)
            {
                return new List<Item>();
            }

            List<Item> result = this.GetResultItemList(resultItem);
            return result;
        }

        /// <summary>
        /// Builds nested Relationships AML recursively. Levels 0 gives an empty string, levels 1
        /// gives one relationship get whose related item is empty, and levels 2 puts that level-1
        /// block inside the related item of an outer one. Both type names are XML-escaped, and
        /// negative levels behave like zero.
        /// </summary>
        private string MultiExpandAML(string RelationType, string RelatedType, int levels)
        {
             string itemAML = "<Relationships><Item type = '{0}' action='get'><related_id><Item type= '{1}' action='get'>{2}</Item></related_id></Item></Relationships>";
            if(levels <= 0)
            {
                return "";
            }
            string incomingAml = MultiExpandAML(RelationType, RelatedType, levels - 1);
            string resultAml = String.Format(itemAML, SecurityElement.Escape(RelationType), SecurityElement.Escape(RelatedType), incomingAml);
            return resultAml;
        }

        /// <summary>
        /// Applies one AML get on the source item with relationships nested levels deep; with
        /// levels 0 only the source item is fetched. The reply is not checked for errors, so
        /// callers must test isError themselves.
        /// </summary>
        public Item ExpandMultiLevel(Innovator InnovatorObj, string SourceId, string SourceType, string RelationType, string RelatedType, int levels)
        {

            string itemAML = "<AML><Item type='{0}' id='{1}' action='get'> {2} </Item></AML>";

            string relationshipAML = MultiExpandAML(RelationType, RelatedType, levels);
            string resultAML = String.Format(itemAML, SecurityElement.Escape(SourceType), SecurityElement.Escape(SourceId), relationshipAML);
            Item requestItem = InnovatorObj.newItem();
            requestItem.loadAML(resultAML);
            Item resultItem = requestItem.apply();

            return resultItem;
        }

        /// <summary>
        /// Sends one AML request with a get per input and returns the rows grouped by their
        /// source_id, in server order. A source id with no rows gets no key, and two inputs with
        /// the same source id share one list.
        /// </summary>
        public IDictionary<string, List<Item>> ExpandAll(Innovator InnovatorObj, List<ExpandInput> ExpandInputList)
        {
            string itemAML = "<Item type='{0}' action='get'><source_id>{1}</source_id></Item>";

            IDictionary<string, List<Item>> result = new Dictionary<string, List<Item>>();

            StringBuilder stringBuilder = new StringBuilder("<AML>");

            foreach(var input in ExpandInputList)
            {
                stringBuilder.Append(String.Format(itemAML, SecurityElement.Escape(input.RelationType), SecurityElement.Escape(input.SourceId)));
            }

            stringBuilder.Append("</AML>");            

            Item queryResult = InnovatorObj.applyAML(stringBuilder.ToString());

            // Error code "0" is an empty result; any other error is thrown.
            if (queryResult.isError() && queryResult.getErrorCode() != "0")
            {
                throw new PwbArasCommon.PwbException("ExpandUtil.ExpandAll -> " + queryResult.getErrorString(), queryResult);
            }

            for(int i = 0; i < queryResult.getItemCount(); i++)
            {
                var responseItem = queryResult.getItemByIndex(i);
                string sourceId = responseItem.getProperty("source_id");
                List<Item> itemList = null;
               
                if(result.TryGetValue(sourceId, out itemList))
                {
                    itemList.Add(responseItem);
                }
                else
                {
                   itemList = new List<Item>();
                   itemList.Add(responseItem);
                   result.Add(sourceId, itemList);
                }
            }

            return result;
        }

        /// <summary>
        /// Queries RelationClass by source_id when IsLeftToRight is true and by related_id
        /// otherwise. The classification filter is added only when it is neither null nor empty.
        /// Returns null for error code "0" and throws PwbException, naming the key, class and
        /// direction, for any other error.
        /// </summary>
        public Item ExpandSingleLevel(Innovator InnovatorObj, string SourceObjectKey, string RelationClass, string RelationClassification, bool IsLeftToRight)
        {
            Item expandItem = InnovatorObj.newItem(RelationClass, "get");

            string sourceFieldname = IsLeftToRight ? "source_id" : "related_id";

            expandItem.setProperty(sourceFieldname, SourceObjectKey);
            if (!String.IsNullOrEmpty(RelationClassification))
            {
                expandItem.setProperty("classification", RelationClassification);
            }
            
            Item resultItem = expandItem.apply();

            if (resultItem.isError())
            {
                string errorCode = resultItem.getErrorCode();
                if (errorCode == "0")
                {
                    return null;
                }
                string errorString = resultItem.getErrorString();
                string errorMessage = "ExpandUtil.ExpandSingleLevel (" + SourceObjectKey + ")/(" + RelationClass + ")/(" + (IsLeftToRight ? "left" : "right") + ") -> expand was not successful: '" + errorString + "' (code:'" + errorCode + "') !";
                throw new PwbArasCommon.PwbException(errorMessage);
            }

            return resultItem;
        }

        public List<Item> GetResultItemList(Item ResultItem)
        {
            List<Item> result = new List<Item>();

            // getItemCount is read once, and the items keep their order from the result.
            for (int i = 0, count = ResultItem.getItemCount(); i < count; i++)
            {
                Item resultItem = ResultItem.getItemByIndex(i);
                result.Add(resultItem);
            }

            return result;
        }
    }
}
