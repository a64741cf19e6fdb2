/*
 * Collects attribute changes into a dictionary of ObjToBeUpdated keyed by item id, so several
 * changes for one item end up in a single entry; the first call for an id creates the entry.
 */
using Aras.IOM;
using System.Collections.Generic;
using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions.UpdatePdmFileData
{
    class ObjectUpdateUtil
    {
        public void UpdateObjSet(Item ItemObj, string AttrName, string AttrVal, ref IDictionary<string, ObjToBeUpdated> ObjsToBeUpdated, bool CreateNewVersion)
        {
            ArasUtil Util = new ArasUtil();
            Util.CheckForNull(ItemObj, "Parameter ItemObj is null.");
            Util.CheckForNull(AttrName, "Parameter AttrName is null.");

            string ItemObjectId = ItemObj.getID();
            Util.CheckForNull(ItemObjectId, "Id cannot be null.");

            ObjToBeUpdated ExistingObj;
            if (ObjsToBeUpdated.ContainsKey(ItemObjectId))
            {
                ExistingObj = ObjsToBeUpdated[ItemObjectId];
            }
            else
            {
                ExistingObj = new ObjToBeUpdated (ItemObj);
                ObjsToBeUpdated.Add(ItemObjectId, ExistingObj);
            }

            // A repeated attribute name for the same item throws from AddAttribute.
            ExistingObj.AddAttribute(AttrName, AttrVal);
            // Overwritten on every call, so the last call for an item decides: calls with true and
            // then false leave false.
            ExistingObj.CreateNewVersion = CreateNewVersion;
        }

    }
}
