/*
 * Builds an in-memory graph of PDM objects and relations by expanding one or more levels from a
 * start item through Innovator AML queries and ExpandUtil, then writes that graph into the
 * response XML. Every expansion path ends in AddToExpandList, which files each relation under its
 * target id and its source id; HasChildren reads the source map to tell whether a node was already
 * expanded, which drives cycle detection in the recursive MultiExpand and the early return in
 * HandleMultiExpandResult. Objects and relations are kept once per Innovator item id. Callers
 * expand first, then call AppendToXML or AppendRelationsToXML.
 */
using System;
using System.Collections.Generic;
using System.Security;
using Aras.IOM;
using System.Xml;
using PwbArasCommon;

namespace PwbServerAddin.Base
{

    internal class PdmTree
    {

        #region Fields

        /// <summary>
        /// IDictionary<string, PdmRelation> 
        /// Contains the Key as Item.id und and the Value as PdmRelation Object 
        /// </summary>
        protected IDictionary<string, PdmRelation> _Relations;

        /// <summary>
        /// IDictionary<string, PdmObject> 
        /// </summary>
        protected IDictionary<string, PdmObject> _Objects;

        /// <summary>
        /// IDictionary<string, ExpandTarget> 
        /// </summary>
        protected IDictionary<string, ExpandTarget> _ExpandTargets;

        /// <summary>
        /// IDictionary<string, ExpandTarget> 
        /// </summary>
        protected IDictionary<string, ExpandTarget> _ExpandSources;

        protected Innovator _Innovator;
        
        protected PdmSessionInfo _PdmSessionInfoObj;
        
        protected ArasUtil _ArasUtilObj;

        protected ExpandUtil _ExpandUtilObj;

        /// <summary>
        /// While false, the Part-to-CAD-document relation class goes through ExpandPartCadRelation
        /// and its targets are read from expanded_id as CATIA file items; when true that relation
        /// class would take the generic single-level path and related_id.
        /// </summary>
        private bool ExpandRelatedCADDocument = false; // expand also CAD-Document

        /// <summary>
        /// Default start for the Expand and MultiExpand overloads that take no source id, and
        /// written by AppendToXML even when no expansion put it into _Objects.
        /// </summary>
        protected PdmObject _Root;

        /// <summary>
        /// The xml structure of the PWB
        /// </summary>
        protected XmlDocument _ResponseXmlDoc;

        protected TempFileWriter _Log;

        /// <summary>
        /// When true, the root-based Expand and MultiExpand append a fixed failure text to the
        /// caller's result string; the recursive overloads do not read it.
        /// </summary>
        protected bool _AddResultMessages;

        #endregion Fields

        #region Constructor

        /// <summary>
        /// The tree keeps references to the caller's response document and log, and every PdmObject
        /// and PdmRelation it creates is handed those same objects.
        /// </summary>
        public PdmTree(Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, PdmObject Root, ref XmlDocument ResponseXmlDoc, ref TempFileWriter Log)
        { 
            _Relations = new Dictionary<string, PdmRelation>();
            _Objects = new Dictionary<string, PdmObject>();
            _ExpandTargets = new Dictionary<string, ExpandTarget>();
            _ExpandSources = new Dictionary<string, ExpandTarget>();
            _Innovator = InnovatorObj;
            _PdmSessionInfoObj = PdmSessionInfoObj;
            _ExpandUtilObj = new ExpandUtil();
            _ArasUtilObj = new ArasUtil();
            _Root = Root;
            _ResponseXmlDoc = ResponseXmlDoc;
            _Log = Log;
            _AddResultMessages = true;
        }

        #endregion Constructor

        #region Methodes

        /// <summary>
        /// Replaces all four maps with empty ones but keeps _Root and the services, so the tree can
        /// be expanded again from scratch; collections returned earlier keep their old contents.
        /// </summary>
        public void Clear()
        {
            _Relations = new Dictionary<string, PdmRelation>();
            _Objects = new Dictionary<string, PdmObject>();
            _ExpandTargets = new Dictionary<string, ExpandTarget>();
            _ExpandSources = new Dictionary<string, ExpandTarget>();
        }

        public bool AddResultMessages
        {
            get { return _AddResultMessages; }
            set { _AddResultMessages = value; }
        }

        /// <summary>
        /// Returns the dictionary's live Values view, which follows later additions and cannot be
        /// enumerated while an expansion is adding entries.
        /// </summary>
        public ICollection<PdmRelation> GetRelations()
        {
            return _Relations.Values;
        }

        public ICollection<PdmObject> GetObjects()
        {
            return _Objects.Values;
        }

        public IDictionary<string, ExpandTarget> GetExpandTargets()
        {
            return _ExpandTargets;
        }

        public IDictionary<string, ExpandTarget> GetExpandSources()
        {
            return _ExpandSources;
        }

        public bool ExistsObject(string objectKey)
        {
            return _Objects.ContainsKey(objectKey);
        }

        public bool ExistsRelation(string relationKey)
        {
            return _Relations.ContainsKey(relationKey) ;
        }

        /// <summary>
        /// True once at least one relation with this id as source was recorded; a node whose
        /// expansion returned nothing stays false and can be expanded again.
        /// </summary>
        public bool HasChildren(string sourceId)
        {
            return _ExpandSources.ContainsKey(sourceId);
        }

        /// <summary>
        /// Returns the ExpandTarget's own list when the source is known, so changes to it alter the
        /// tree, and a new empty list otherwise, never null.
        /// </summary>
        public List<PdmRelation> FindRelationsBySourceId(string SourceId)
        {
            List<PdmRelation> resultList = new List<PdmRelation>();
            ExpandTarget value = null;
            if (_ExpandSources.TryGetValue(SourceId, out value))
            {
                resultList = value.PdmRels;
            }
            return resultList;
        }

        /// <summary>
        /// Builds a PE_GetResolvedParents query for SourceId, keeping only RelationClass
        /// relationships whose source is a CAD item and, when a classification is given, whose
        /// classification matches exactly. An empty resolution becomes AsSaved. Server errors and
        /// exceptions are logged and turned into null.
        /// </summary>
        private Item ExpandCadStructureRelationRightToLeft(String SourceId, String SourceType, String RelationClass, String RelationClassification, String resolution)
        {
            if (resolution == "")
                resolution = "AsSaved";
            string classificationAml = String.IsNullOrEmpty(RelationClassification) ? "" :
                "        <classification condition='eq'>" + SecurityElement.Escape(RelationClassification) + "</classification>";

            string strXQuery = "<AML><Item type='" + SecurityElement.Escape(SourceType) + "' idlist='" + SecurityElement.Escape(SourceId) + "' resolution='" + SecurityElement.Escape(resolution) + "' action='PE_GetResolvedParents'>" +
                               "<Relationships>" +
                               "<Item type='" + SecurityElement.Escape(RelationClass) + "' action='get'>" + classificationAml +
                               " <source_id>" +
                               "  <Item type='CAD' action='get'></Item>" +
                               "</source_id>" +
                               "</Item>" +
                               "</Relationships>" +
                               "</Item></AML>";
            Item result = null;
            try
            {
                result = _Innovator.applyAML(strXQuery);
                if (result.isError())
                {
                    _Log.WriteLine("PdmTree.ExpandCadStructureRelationRightToLeft -> result:'" + result.getErrorString() + "'/'" + result.getErrorDetail() + "'");
                    return null;
                }
                return result;
            }
            catch (Exception ex)
            {
                _Log.WriteLine("PdmTree.ExpandCadStructureRelationRightToLeft -> Exception:'" + ex.Message + "'");
                _Log.WriteLine("PdmTree.ExpandCadStructureRelationRightToLeft -> Stack Trace:");
                _Log.WriteLine(ex.StackTrace);

            }
            return null;
        }

        /// <summary>
        /// Downward counterpart of the parent query above, with the same escaping, classification
        /// filter, AsSaved default and null on any failure.
        /// </summary>
        private Item ExpandCadStructureRelationLeftToRight(String SourceId, String SourceType, String RelationClass, String RelationClassification, int levels, String resolution)
        {
            if (resolution == "")
                resolution = "AsSaved";
            string classificationAml = String.IsNullOrEmpty(RelationClassification) ? "" :
                "        <classification condition='eq'>" + SecurityElement.Escape(RelationClassification) + "</classification>";
            // repeatTimes carries the level count into the query: levels 3 asks for three
            // relationship levels below SourceId in one call, each limited to CAD related items.
            string strXQuery = "<AML>" +
                               "  <Item type='" + SecurityElement.Escape(SourceType) + "' action='PE_GetResolvedStructure' id='" + SecurityElement.Escape(SourceId) + "' resolution='" + SecurityElement.Escape(resolution) + "'>" +
                               "    <Relationships>" +
                               "      <Item type='" + SecurityElement.Escape(RelationClass) + "' action='get' repeatTimes='" + levels + "' >" + classificationAml +
                               "        <related_id>" +
                               "          <Item type='CAD' action='get'>" +
                               "          </Item>" +
                               "        </related_id>" +
                               "      </Item>" +
                               "    </Relationships>" +
                               "  </Item>" +
                               "</AML>";

            try
            {
                Item result = _Innovator.applyAML(strXQuery);
                if (result.isError())
                {
                    _Log.WriteLine("PdmTree.ExpandCadStructureRelationLeftToRight -> result:'" + result.getErrorString() + "'/'" + result.getErrorDetail() + "'");
                    return null;
                }
                return result;
            }
            catch (Exception ex)
            {
                _Log.WriteLine("PdmTree.ExpandCadStructureRelationLeftToRight -> Exception:'" + ex.Message + "'");
                _Log.WriteLine("PdmTree.ExpandCadStructureRelationLeftToRight -> Stack Trace:");
                _Log.WriteLine(ex.StackTrace);
            }
            return null;
        }


        /// <summary>
        /// Expands the Part-to-CAD link in either direction and returns the relationship items, or
        /// null on failure.
        /// </summary>
        private Item ExpandPartCadRelation(String SourceId, String SourceType, String RelationClass, bool IsLeftToRight)
        {
            Item resultItem = null;

            // Downward, ArasUtil.GetExpandPartCadRelations takes a list of ids, so the single
            // source id is wrapped in a one-element list.
            if (IsLeftToRight)
            {
                // This will call PE_GetRelatedDocuments to find related cad documents.
                List<string> sourceIDs = new List<string>();
                sourceIDs.Add(SourceId);
                resultItem = _ArasUtilObj.GetExpandPartCadRelations(_Innovator,sourceIDs);
                
            }
            else
            {
                // Upward, PE_GetRelatedParts is asked for Part items that own this CAD item
                // through RelationClass, with Standard resolution.
                String strXQuery = "<AML><Item type='" + SecurityElement.Escape(SourceType) +
                        "' id='" + SecurityElement.Escape(SourceId) + "' action='PE_GetRelatedParts' resolution='Standard' ><Relationships><Item type='" + SecurityElement.Escape(RelationClass) +
                        "'><source_id><Item type='Part' /></source_id></Item></Relationships></Item></AML>";
                try
                {
                    resultItem = _Innovator.applyAML(strXQuery);
                    // An error whose code is "0" ends the upward expansion with null without
                    // writing to the log.
                    if (resultItem.isError() && resultItem.getErrorCode() == "0")
                    {
                        return null;
                    }
                    // Keeps only the relationship items of the response, so Expand gets a list of
                    // relation items in both directions.
                    resultItem = resultItem.getItemsByXPath("//Item/Relationships/Item");
                }
                catch (Exception ex)
                {
                    _Log.WriteLine("PdmTree.ExpandPartCadRelation -> Exception:'" + ex.Message + "'");
                    _Log.WriteLine("PdmTree.ExpandPartCadRelation -> Stack Trace:");
                    _Log.WriteLine(ex.StackTrace);
                    return null;
                }
            }
            if (resultItem.isError())
            {
                _Log.WriteLine("PdmTree.ExpandPartCadRelation -> result:'" + resultItem.getErrorString() + "'/'" + resultItem.getErrorDetail() + "'");
                return null;
            }
            return resultItem;
        }

        /// <summary>
        /// Starts the recursive expansion at _Root, passing its id and item type as the source.
        /// </summary>
        public bool MultiExpand(string relationClass, string RelationClassification, bool isLeftToRight, string expectedObjectClass, string additionalExpandInfo, ref string expandResultString)
        {
            string id = _Root.InternalItem.getID();
            string idType = _Root.InternalItem.getType();
            bool ret = MultiExpand(relationClass, RelationClassification, id, idType, isLeftToRight, expectedObjectClass, additionalExpandInfo, ref expandResultString);
            if (!ret && _AddResultMessages)
            {
                expandResultString += "No item returned from multi expand.";
            }
            return ret;
        }

        /// <summary>
        /// Single-level expansion from _Root without classification filter and with empty
        /// additional info, so the CAD structure path through PE_GetResolvedStructure is never
        /// taken here.
        /// </summary>
        public bool Expand(string relationClass, bool isLeftToRight, string expectedObjectClass, ref string expandResultString)
        {
            return Expand(relationClass, null, isLeftToRight, expectedObjectClass, "", ref expandResultString);

        }

        public bool Expand(string relationClass, string RelationClassification, bool isLeftToRight, string expectedObjectClass, string AdditionalExpandInfo, ref string expandResultString)
        {
            Item rootItem = _Root.InternalItem;
            string id = rootItem.getID();
            string type = rootItem.getType();
            bool ret = Expand(relationClass, RelationClassification, id, type, isLeftToRight, expectedObjectClass, AdditionalExpandInfo, ref expandResultString);
            if (!ret && _AddResultMessages)
            {
                expandResultString += "No item returned from expand.";
            }
            return ret;

        }

        public bool MultiExpand(string relationClass, string RelationClassification, string sourceId, string sourceClass, bool isLeftToRight, string expectedObjectClass, ref string expandResultString)
        {
            return MultiExpand(relationClass, RelationClassification, sourceId, sourceClass, isLeftToRight, expectedObjectClass, "", ref expandResultString);

        }

        /// <summary>
        /// Expand recursively
        /// </summary>
        public bool MultiExpand(string relationClass, string RelationClassification, string sourceId, string sourceClass, bool isLeftToRight, string expectedObjectClass, string AdditionalExpandInfo, ref string expandResultString)
        {
            // A source that already has recorded children is treated as a cycle and not expanded
            // again. This also stops a node reached through a second parent: if A holds B and C,
            // and both hold D, D is expanded under B, and reaching it from C adds the
            // circular-reference message and returns false.
            bool expanded = HasChildren(sourceId);
            
            if (expanded)
            {
                expandResultString += "Circular reference encountered for node with id: [" + sourceId + "]\n";
                return false;
            }

            expanded = Expand(relationClass, RelationClassification, sourceId, sourceClass, isLeftToRight, expectedObjectClass, AdditionalExpandInfo, ref expandResultString);
            if (!expanded)
            {
                return false;
            }

            //iteratively call expand (recursively) for next level
            ICollection<PdmRelation> relationsBySourceId = FindRelationsBySourceId(sourceId);
            // Children are expanded depth-first with the same settings; a child's false result,
            // including a cycle stop, does not change this method's true result.
            foreach (PdmRelation relation in relationsBySourceId)
            {
                    PdmObject TargetPdmObject = relation.GetTargetPdmObject();
                    string targetId = TargetPdmObject.InternalItem.getID();
                    string targetType = TargetPdmObject.InternalItem.getType();

                    MultiExpand(relationClass, RelationClassification, targetId, targetType, isLeftToRight, expectedObjectClass, AdditionalExpandInfo, ref expandResultString);
             }

            return true;
        }

        /// <summary>
        /// Walks the nested result of a multi-level query: registers the item, then each
        /// relationship not yet known and its related item, and recurses into the related item with
        /// one level less.
        /// </summary>
        private void HandleMultiExpandResult(Item ExpandResultItem, int levels, ref List<string> NotExpandedList)
        {
            Item relationItemList = ExpandResultItem.getItemsByXPath("Relationships/Item");

            _ArasUtilObj.CheckItem(relationItemList);
            
            PdmObject SourceObject = null;
            // Existing PdmObject instances are reused by id, so one item has one object in
            // _Objects; this happens before the expanded check, so skipped items are registered
            // too.
            if (!ExistsObject(ExpandResultItem.getID()))
            {
                SourceObject = new PdmObject(_Innovator, _PdmSessionInfoObj, ref ExpandResultItem, ref _ResponseXmlDoc, ref _Log);
                _Objects.Add(SourceObject.InternalItem.getID(), SourceObject);
            }
            else
            {
                SourceObject = _Objects[ExpandResultItem.getID()];
            }

            // No relationship items together with levels<=0 marks items cut off by the level
            // limit.
            bool isLevelZero = levels <= 0;
            bool expanded = HasChildren(ExpandResultItem.getID());
            // With levels 2 the start item is handled at 2, its children at 1 and grandchildren at
            // 0; a grandchild that came back without relationship items goes into NotExpandedList
            // so a later query can look below it, while a level-0 item that still carries
            // relationship items is processed normally.
            bool hasNoRelationshipItems = relationItemList.getItemCount() == 0;
            
            if (expanded)
            {
                return;
            }
            else if (isLevelZero && hasNoRelationshipItems)
            {
                //we are on the last level and no relationships were returned, so the item is expanded later
                NotExpandedList.Add(ExpandResultItem.getID());
                return;
            }

            for (int i = 0; i < relationItemList.getItemCount(); i++)
            {
                Item relationItem = relationItemList.getItemByIndex(i);
                // Known relations are skipped along with the recursion into their target, which
                // also keeps _Relations.Add below from meeting a duplicate key.
                if (!ExistsRelation(relationItem.getID()))
                {
                    Item TargetItem = relationItem.getItemsByXPath("related_id/Item");
                    _ArasUtilObj.CheckItem(TargetItem);
                    // For a collection, none found means the related item is fetched by a separate
                    // get on the related_id property, one found is used directly, and more than
                    // one skips this relationship with a warning in the log.
                    if (TargetItem.isCollection())
                    {
                        //we did not want this, since we expand all levelst with selecting
                        //"get" with repeatTimes and not single levels...
                        int itemCount = TargetItem.getItemCount();
                        _Log.WriteLine("PdmTree.HandleMultiExpandResult -> TargetItem.isCollection(), item count:" + itemCount);
                        if (itemCount == 0)
                        {
                            TargetItem = relationItem.getPropertyItem("related_id");
                            TargetItem = TargetItem.apply("get");
                        }
                        else if (itemCount == 1)
                        {
                            _ArasUtilObj.CheckItem(TargetItem);
                            TargetItem = TargetItem.getItemByIndex(0);
                        }
                        else
                        {
                            _Log.WriteLine("PdmTree.HandleMultiExpandResult -> warning: item count > 1");
                            continue; // ignore Item 
                        }
                    }

                    PdmObject TargetObject = null;
                    if (!ExistsObject(TargetItem.getID()))
                    {
                        TargetObject = new PdmObject(_Innovator, _PdmSessionInfoObj, ref TargetItem, ref _ResponseXmlDoc, ref _Log);
                        _Objects.Add(TargetObject.InternalItem.getID(), TargetObject);
                    }
                    else
                    {
                        TargetObject = _Objects[TargetItem.getID()];
                    }

                    // Relations built here are always marked left-to-right, because their targets
                    // are read from related_id.
                    PdmRelation relationObject = new PdmRelation(_Innovator, _PdmSessionInfoObj, SourceObject, relationItem, TargetObject, true, ref _ResponseXmlDoc, ref _Log);
                    _Relations.Add(relationObject.InternalItem.getID(), relationObject);
                    
                    AddToExpandList(SourceObject, TargetObject, relationObject);
                    
                    // Recursing into the item from the response lets its nested Relationships
                    // continue the walk; levels - 1 lets the level-zero rule find items at the
                    // query's depth limit.
                    HandleMultiExpandResult(TargetItem, levels - 1, ref NotExpandedList);
                }
            } 
        }

        /// <summary>
        /// Expands in chunks: each query goes down GetMultiExpandChunkSize levels, and each item
        /// cut off at that depth is expanded again as a new start. With a chunk size of 3, an item
        /// cut off at the third level starts its own three-level query, and so on until no cut-off
        /// items remain.
        /// </summary>
        public void MultiExpand(string SourceId, string SourceType, string RelationType, string RelationClassification,  string RelatedType,string AdditionalInfo)
        {
            int chunkSize = _PdmSessionInfoObj.GetMultiExpandChunkSize();
            List<string> NotExpandedList = new List<string>();
            MultiExpand(SourceId, SourceType, RelationType, RelationClassification, RelatedType, chunkSize, AdditionalInfo, ref NotExpandedList);
            foreach (string id in NotExpandedList)
            {
                // Cut-off items are related items, so they are queried with RelatedType as their
                // own type; each nested call builds its own NotExpandedList.
                MultiExpand(id, RelatedType, RelationType, RelationClassification, RelatedType, AdditionalInfo);
            }
        }

        /// <summary>
        /// The CAD structure relation with non-empty AdditionalInfo goes through
        /// PE_GetResolvedStructure with AdditionalInfo as the resolution; all other relations go
        /// through ExpandUtil.ExpandMultiLevel.
        /// </summary>
        public void MultiExpand(string SourceId, string SourceType, string RelationType, string RelationClassification, string RelatedType, int levels, string AdditionalInfo, ref List<string> NotExpandedList)
        {
            Item ExpandResultItemList = null;
            if (RelationType == _PdmSessionInfoObj.GetCatiaDocStructMainClass() && AdditionalInfo != "")
            {
                ExpandResultItemList = ExpandCadStructureRelationLeftToRight(SourceId, SourceType, RelationType, RelationClassification, levels, AdditionalInfo);
            }
            else
            {
                ExpandResultItemList = _ExpandUtilObj.ExpandMultiLevel(_Innovator, SourceId, SourceType, RelationType, RelatedType, levels);
            }

            _ArasUtilObj.CheckItem(ExpandResultItemList);

            HandleMultiExpandResult(ExpandResultItemList, levels, ref NotExpandedList);

        }

        protected bool Expand(string RelationClass, string RelationClassification, string sourceId, string sourceClass, bool isLeftToRight, string expectedObjectClass, ref string expandResultString)
        {
            return Expand(RelationClass, RelationClassification, sourceId, sourceClass, isLeftToRight, expectedObjectClass, "", ref expandResultString);
        }

        /// <summary>
        /// Expands one level from sourceId and records each resulting object and relation; returns
        /// false only when the chosen query gave null, and true otherwise, even for zero results.
        /// </summary>
        protected bool Expand(string RelationClass, string RelationClassification, string sourceId, string sourceClass, bool isLeftToRight, string expectedObjectClass, string additionalInfo, ref string expandResultString)
        {
            Item ExpandResultItemList = null;
            // Three query paths: Part-to-CAD links go through ExpandPartCadRelation; downward CAD
            // structure relations with additional info are fetched for one level through
            // PE_GetResolvedStructure and recorded by HandleMultiExpandResult; all others use
            // ExpandUtil.ExpandSingleLevel.
            if (!ExpandRelatedCADDocument && RelationClass == _PdmSessionInfoObj.GetPartToCadDocRelation())
            {
                ExpandResultItemList = ExpandPartCadRelation(sourceId, sourceClass, RelationClass, isLeftToRight);
            }
            else if (RelationClass == _PdmSessionInfoObj.GetCatiaDocStructMainClass() && additionalInfo != "" && isLeftToRight)
            {
                List<string> NotExpandedList = new List<string>();
                // Expand Cadstructure Relations (new style)
                ExpandResultItemList = ExpandCadStructureRelationLeftToRight(sourceId, sourceClass, RelationClass, RelationClassification, 1, additionalInfo);
                if (ExpandResultItemList == null)
                {
                    return false;
                }
                // The one-level result is recorded here and the method returns at once; the local
                // NotExpandedList is dropped, so cut-off items are not followed up in this path.
                HandleMultiExpandResult(ExpandResultItemList, 1, ref NotExpandedList);
                return true; // Expand Result has been added to the bom-Hierarchie(Pdm Tree) already 
            }
            else
            {
                ExpandResultItemList = _ExpandUtilObj.ExpandSingleLevel(_Innovator, sourceId, RelationClass, RelationClassification, isLeftToRight);
            }
            if (ExpandResultItemList == null)
            {
                return false;
            }

            List<Item> ExpandResultList = _ExpandUtilObj.GetResultItemList(ExpandResultItemList);

            foreach (Item innovatorExpandItem in ExpandResultList)
            {
                string targetPropertyItem=null, targetSourceType=null;

                // Picks where the target sits in each result item: expanded_id holding a CATIA
                // file id for the Part-to-CAD path, related_id for other downward expansions,
                // source_id for upward ones.
                if (isLeftToRight)
                {
                    if (!ExpandRelatedCADDocument && RelationClass == _PdmSessionInfoObj.GetPartToCadDocRelation())
                    {
                        targetPropertyItem = "expanded_id";
                        targetSourceType = _PdmSessionInfoObj.GetCatiaFileType();
                    }
                    else
                    {
                        targetPropertyItem = "related_id";
                    }
                }
                else
                {
                    targetPropertyItem = "source_id";
                 }

                Item TargetItem = null;
                Item relationObjectItem = null;
                // With a property item, the target is loaded by a get on that property and the
                // result item itself is the relation; with a bare id, both target and relation are
                // loaded again by type and id.
                if (targetSourceType == null)
                {
                    Item targetIdItem = innovatorExpandItem.getPropertyItem(targetPropertyItem);
                    if (targetIdItem != null)
                    {
                        TargetItem = targetIdItem.apply("get");
                        relationObjectItem = innovatorExpandItem;
                    }
                }
                else
                {
                    string targetIID = innovatorExpandItem.getProperty(targetPropertyItem);
                    TargetItem = _Innovator.getItemById(targetSourceType, targetIID);
                
                    _ArasUtilObj.CheckItem(TargetItem, "Object of type " + targetSourceType + " does not exist.");

                    relationObjectItem = _Innovator.getItemById(RelationClass, innovatorExpandItem.getID());
                    _ArasUtilObj.CheckItem(relationObjectItem, "Object of type " + RelationClass + " does not exist.");
                }

                // A missing target skips the entry; relationObjectItem is also null then, so this
                // check must come before it is used.
                if (TargetItem == null)
                {
                    _Log.WriteLine("PdmTree.Expand -> CurrentTargetObjectItem == null !");
                    continue;
                }
                            
                PdmObject targetObject = new PdmObject(_Innovator, _PdmSessionInfoObj, ref TargetItem, ref _ResponseXmlDoc, ref _Log);
                    
                // The source is read from the server and wrapped in a new PdmObject for each
                // result item and is not put into _Objects; the first wrapper for this source is
                // the one kept in _ExpandSources.
                Item sourceItem = _Innovator.getItemById(sourceClass, sourceId);
                _ArasUtilObj.CheckItem(sourceItem, "Object of type " + sourceClass + " does not exist.");
                PdmObject sourceObject = new PdmObject(_Innovator, _PdmSessionInfoObj, ref sourceItem, ref _ResponseXmlDoc, ref _Log);

                PdmRelation relationObject = new PdmRelation(_Innovator, _PdmSessionInfoObj, sourceObject, relationObjectItem, targetObject, isLeftToRight, ref _ResponseXmlDoc, ref _Log);
                    
                // Ids already present keep their first object and relation, but AddToExpandList
                // still runs, so HasChildren becomes true for the source.
                if (!ExistsObject(TargetItem.getID()))
                {
                    _Objects.Add(TargetItem.getID(), targetObject);
                }
                if (!ExistsRelation(relationObjectItem.getID()))
                {
                    _Relations.Add(relationObjectItem.getID(), relationObject);
                }
                AddToExpandList(sourceObject, targetObject, relationObject);
            }
            return true;
        }

        /// <summary>
        /// When the session asks for it, node data for all relations is preloaded in one step
        /// before one XML element per recorded relation is appended.
        /// </summary>
        public void AppendRelationsToXML(XmlElement xmlElement)
        {
            ICollection<PdmRelation> ExpantionRelations = GetRelations();
            if (_PdmSessionInfoObj.IsPreLoadPdmNodeData())
                _ArasUtilObj.PreLoadData(_Innovator, _PdmSessionInfoObj, ExpantionRelations);
            foreach (PdmRelation pdmRelationObj in ExpantionRelations)
            {
                xmlElement.AppendChild(pdmRelationObj.GetXmlElement());
            }
        }

        /// <summary>
        /// Objects come first, then _Root if no expansion recorded it, then the relations, so the
        /// root is in the XML even when the tree is empty.
        /// </summary>
        public void AppendToXML(ref XmlElement xmlElement)
        {
            ICollection<PdmObject> Objects = GetObjects();
            if (_PdmSessionInfoObj.IsPreLoadPdmNodeData())
                _ArasUtilObj.PreLoadData(_Innovator, _PdmSessionInfoObj, Objects);
            foreach (PdmObject pdmObj in Objects)
            {
                xmlElement.AppendChild(pdmObj.GetXmlElement());
            }

            if (!ExistsObject(_Root.InternalItem.getID()))
            {
                xmlElement.AppendChild(_Root.GetXmlElement());
            }
            AppendRelationsToXML(xmlElement);
        }

        /// <summary>
        /// Files the relation under its target id and under its source id, creating the
        /// ExpandTarget on first sight. For a relation R from A to B, _ExpandTargets[B] and
        /// _ExpandSources[A] both gain R, and HasChildren(A) becomes true.
        /// </summary>
        private void AddToExpandList(PdmObject SourcePdmObj, PdmObject TargetPdmObj, PdmRelation PdmRelationObj)
        {
            string targetId = TargetPdmObj.InternalItem.getID();
            ExpandTarget value = null;
            if (_ExpandTargets.TryGetValue(targetId, out value))
            {
                value.AddPdmRelation(PdmRelationObj);
            }
            else
            {
                value = new ExpandTarget(TargetPdmObj);
                _ExpandTargets.Add(targetId, value);
                value.AddPdmRelation(PdmRelationObj);
            }

            string sourceId = SourcePdmObj.InternalItem.getID();
            value = null;
            if (_ExpandSources.TryGetValue(sourceId, out value))
            {
                value.AddPdmRelation(PdmRelationObj);
            }
            else
            {
                value = new ExpandTarget(SourcePdmObj);
                _ExpandSources.Add(sourceId, value);
                value.AddPdmRelation(PdmRelationObj);
            }
        }

        #endregion Methodes
    }
}
