using Aras.IOM;

namespace PwbServerAddin.ServerMethods
{
    /// <summary>
    /// Server-side methods of the add-in that run inside the server, not in a request:
    /// the server registers them under their names.
    /// </summary>
    public static class PwbServerMethods
    {
        /// <summary>
        /// SQL function PwbMPSE_ChildsOfIdentity(name): the ids of the identities that are members
        /// of the identity with that name, directly or through other identities (PostgreSQL).
        /// </summary>
        public const string ChildsOfIdentityFunction =
            "CREATE OR REPLACE FUNCTION PwbMPSE_ChildsOfIdentity(IdentityName text) RETURNS TABLE (id text) AS $$ " +
            "WITH RECURSIVE Children(child_id) AS (" +
            " SELECT m.related_id FROM member m JOIN identity i ON i.id = m.source_id WHERE i.name = IdentityName" +
            " UNION SELECT m.related_id FROM member m JOIN Children c ON m.source_id = c.child_id)" +
            " SELECT child_id FROM Children $$ LANGUAGE sql STABLE";

        /// <summary>Method PwbApplySQL: runs the SQL of the request's SQL property.</summary>
        public static Item PwbApplySQL(Innovator InnovatorObj, Item Request)
        {
            return InnovatorObj.applySQL(Request.getProperty("SQL"));
        }

        /// <summary>
        /// Method PwbUpdateBomQuantity, run after a BOM Instance is added or deleted: the quantity
        /// of its Part BOM becomes the number of BOM Instances the Part BOM has.
        /// </summary>
        public static Item PwbUpdateBomQuantity(Innovator InnovatorObj, Item BomInstance)
        {
            string BomId = BomInstance.getProperty("source_id");
            Item Instances = InnovatorObj.newItem(BomInstance.getType(), "get");
            Instances.setProperty("source_id", BomId);
            Instances = Instances.apply();
            Item Bom = InnovatorObj.newItem("Part BOM", "update");
            Bom.setAttribute("version", "0");
            Bom.setID(BomId);
            Bom.setProperty("quantity", Instances.getItemCount().ToString());
            return Bom.apply();
        }
    }
}
