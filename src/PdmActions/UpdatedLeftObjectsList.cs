/*
 * Groups deleted-relation records by the id of the left object they belonged to, so a delete
 * request reports each changed left object once. A left object's entry is created the first time
 * one of its relations is recorded, and later deletions from that same left object are added to
 * that entry.
 */
using System.Collections.Generic;

namespace PwbServerAddin.PdmActions
{
    internal class UpdatedLeftObjectsList
    {
        private IDictionary<string, LeftObjectInfo> _LeftObjectInfos;

        public UpdatedLeftObjectsList()
        {
            _LeftObjectInfos = new Dictionary<string, LeftObjectInfo>();
        }

        public void AddDeletedRelationInfo(string LeftObjId,
                                           string DeletedRelId,
                                           DeletedRelationInfo DeletedRelationInfoObj)
        {
            LeftObjectInfo LeftObjectInfoObj = null;
            if (_LeftObjectInfos.ContainsKey(LeftObjId)) {
                LeftObjectInfoObj = _LeftObjectInfos[LeftObjId];
            } else {
                LeftObjectInfoObj = new LeftObjectInfo();
                _LeftObjectInfos.Add(LeftObjId, LeftObjectInfoObj);
            }
            LeftObjectInfoObj.DeletedRelationInfos.Add(DeletedRelId, DeletedRelationInfoObj);
        }

        public IDictionary<string, LeftObjectInfo> LeftObjectInfos
        {
            get { return _LeftObjectInfos; }
            // The setter replaces the whole map, while Delete removes single entries through the
            // getter.
            set { _LeftObjectInfos = value; }
        }
    }
}
