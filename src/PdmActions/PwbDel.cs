/*
 * Holds bookkeeping for deleted relations. DeletedRelationInfo pairs a deleted PdmRelation and the
 * original input data, both fixed at construction, with a result item and a result object that can
 * be set later. LeftObjectInfo keeps such records keyed by the Aras id of the deleted relation.
 */
using System.Collections.Generic;

namespace PwbServerAddin.PdmActions
{
    using System.Xml;

	 using P = PwbServerAddin.Base;
	 using A = PwbServerAddin.Base.ArasUtil;
	 using PA = PwbArasCommon;

	 using Aras.IOM;
    
    class DeletedRelationInfo
    {
        private P.PdmRelation _DeletedPdmRelation;
        private Item _ResultItem;
        private P.PdmObject _ResultPdmObject;
        private P.ObjectInputData _OriginalObjectData;

        public DeletedRelationInfo(P.PdmRelation DeletedPdmRelation, P.ObjectInputData OriginalObjectData, Item ResultItem, P.PdmObject ResultPdmObject)
        {
            _DeletedPdmRelation = DeletedPdmRelation;
            _ResultItem = ResultItem;
            _ResultPdmObject = ResultPdmObject;
            _OriginalObjectData = OriginalObjectData;
        }
        
        public P.PdmRelation DeletedPdmRelation
        {
            get { return _DeletedPdmRelation; }
        }
        
        public Item ResultItem
        {
            get { return _ResultItem; }
            set { _ResultItem = value; }   
        }

        public P.PdmObject ResultPdmObject
        {
            get { return _ResultPdmObject; }
            set { _ResultPdmObject = value; }          
        }

        public P.ObjectInputData OriginalObjectData
        {
            get { return _OriginalObjectData; }
        }
    }
    
    class LeftObjectInfo
    {
        // key: id of deleted relation in Aras, value: DeletedRelationInfo object
        private IDictionary<string, DeletedRelationInfo> _DeletedRelationInfos;
        
        public LeftObjectInfo()
        {
            _DeletedRelationInfos = new Dictionary<string, DeletedRelationInfo>();   
        }
        
        /// <summary>
        /// Dictionary.Add throws ArgumentException for an id already present, so this method can
        /// record each deleted relation only once.
        /// </summary>
        private void AddDeletedRelationInfo(string DeletedRelationId, DeletedRelationInfo DeletedRelationInfoObj)
        {
            _DeletedRelationInfos.Add(DeletedRelationId, DeletedRelationInfoObj);   
        }
        
        public IDictionary<string, DeletedRelationInfo> DeletedRelationInfos
        {
            get { return _DeletedRelationInfos; }
            // The setter replaces the whole map. A null map makes the first-record lookup throw
            // when it reads Count.
            set { _DeletedRelationInfos = value; }
        }

        // #128
        public DeletedRelationInfo GetFirstDeletedRelationInfoObj()
        {
            if (_DeletedRelationInfos.Count == 0)
            {
                return null;   
            }
            
            // Returns the value enumerated first, or null when the map is empty. For the default
            // Dictionary that order is not specified, so with several records the result need not
            // be the earliest one added.
            foreach (DeletedRelationInfo drInfo in _DeletedRelationInfos.Values)
            {
                return drInfo;   
            }

            return null;
        }
    }
}
