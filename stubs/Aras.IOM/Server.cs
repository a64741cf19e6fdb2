// Stand-in for the Aras Innovator server behind Aras.IOM: runs the AML actions, SQL and server
// actions that the add-in sends, on a PostgreSQL store with one table per item type (the type name
// upper-cased, spaces as underscores) and one column per property. Written from the add-in's call
// sites; every statement built here passes its values as parameters.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Npgsql;

namespace Aras.IOM
{
    /// <summary>
    /// Turns each applied item into SQL on one PostgreSQL connection. Apply dispatches on the
    /// action attribute to the handlers, which read and write rows through Rows, Insert and Write
    /// and build result XML with Render. Column lists are cached in Columns and extended on demand.
    /// An empty database is seeded with ItemType and Property rows, which later decide which
    /// properties are items and which types are versionable. Actions that are not built in fall
    /// back to the session's registered methods.
    /// </summary>
    internal class Server
    {
        private const string LockedError = "Aras.Server.Core.ItemIsLockedBySomeoneElseException";
        private static readonly string[] IntegerColumns = { "generation", "is_current", "is_released" };
        private static readonly string[] ReadOnly = { "id", "config_id", "generation", "is_current", "locked_by_id", "keyed_name",
            "created_on", "created_by_id", "new_version", "major_rev", "is_released", "state", "version" };

        // The types this server knows as ItemType/Property items when its database is new:
        // "name|v(ersionable)|property:type ..." with s<length> string, i integer, t text, d date,
        // f float, @Type an item of that type.
        private static readonly string[] Seed =
        {
            "ItemType||name:s32 label:s32 is_versionable:i",
            "Property||source_id:@ItemType name:s32 label:s32 data_type:s32 stored_length:i data_source:@ItemType",
            "User||login_name:s32",
            "Identity||name:s32",
            "Alias||source_id:@User related_id:@Identity",
            "Member||source_id:@Identity related_id:@Identity",
            "Variable||name:s64 value:s512 default_value:s512",
            "Method||name:s64",
            "SavedSearch||label:s64 itname:s32 criteria:t",
            "File||filename:s256 checksum:s64 modified_on:d",
            "Part|v|item_number:s32 name:s128 description:s512",
            "CAD|v|item_number:s32 name:s128 description:s512 native_file:@File thumbnail:s128 authoring_tool:s32",
            "Part BOM||source_id:@Part related_id:@Part quantity:f",
            "Part CAD||source_id:@Part related_id:@CAD",
            "CAD Structure||source_id:@CAD related_id:@CAD",
        };
        private const string CommonProperties = "id:s32 keyed_name:s128 classification:s512 created_on:d created_by_id:@User locked_by_id:@User";
        private const string VersionProperties = " config_id:s32 generation:i is_current:i major_rev:s8 state:s32 is_released:i new_version:i";

        private readonly Innovator Inn;
        private readonly NpgsqlConnection Connection;
        private Dictionary<string, HashSet<string>> Columns;
        private readonly Dictionary<string, Dictionary<string, string>> ItemProps = new Dictionary<string, Dictionary<string, string>>();
        private readonly Dictionary<string, bool> Versionable = new Dictionary<string, bool>();
        private Dictionary<string, string> CopiedIds = new Dictionary<string, string>();

        internal Server(Innovator Inn, string ConnectionString)
        {
            this.Inn = Inn;
            NpgsqlConnectionStringBuilder Builder = new NpgsqlConnectionStringBuilder(ConnectionString);
            string Database = Builder.Database;
            Builder.Database = "postgres";
            using (NpgsqlConnection Admin = new NpgsqlConnection(Builder.ConnectionString))
            {
                Admin.Open();
                using NpgsqlCommand Exists = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = @d", Admin);
                Exists.Parameters.AddWithValue("d", Database);
                if (Exists.ExecuteScalar() == null)
                    new NpgsqlCommand("CREATE DATABASE \"" + Database.Replace("\"", "") + "\"", Admin).ExecuteNonQuery();
            }
            Connection = new NpgsqlConnection(ConnectionString);
            Connection.Open();
            LoadColumns();
            if (!Columns.ContainsKey("itemtype"))
                SeedStore();
        }

        // ------------------------------------------------------------------ store

        private static string Table(string Type) { return Type.ToUpperInvariant().Replace(' ', '_').ToLowerInvariant(); }
        private static string Quote(string Name) { return "\"" + Name.ToLowerInvariant().Replace("\"", "") + "\""; }
        private static string NewId() { return Guid.NewGuid().ToString("N").ToUpperInvariant(); }

        private NpgsqlCommand Command(string Sql, IList<object> Values)
        {
            NpgsqlCommand Cmd = new NpgsqlCommand(Sql, Connection);
            for (int i = 0; i < Values.Count; i++)
                Cmd.Parameters.AddWithValue("p" + i, Values[i] ?? DBNull.Value);
            return Cmd;
        }

        private List<Dictionary<string, string>> Rows(string Sql, IList<object> Values)
        {
            List<Dictionary<string, string>> Result = new List<Dictionary<string, string>>();
            using NpgsqlCommand Cmd = Command(Sql, Values);
            using NpgsqlDataReader Reader = Cmd.ExecuteReader();
            while (Reader.Read())
            {
                Dictionary<string, string> Row = new Dictionary<string, string>();
                for (int i = 0; i < Reader.FieldCount; i++)
                    if (!Reader.IsDBNull(i))
                        Row[Reader.GetName(i).ToLowerInvariant()] = Convert.ToString(Reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
                Result.Add(Row);
            }
            return Result;
        }

        private int Execute(string Sql, params object[] Values)
        {
            using NpgsqlCommand Cmd = Command(Sql, Values);
            return Cmd.ExecuteNonQuery();
        }

        private void LoadColumns()
        {
            Columns = new Dictionary<string, HashSet<string>>();
            foreach (Dictionary<string, string> Row in Rows("SELECT table_name, column_name FROM information_schema.columns WHERE table_schema = 'public'", new object[0]))
            {
                if (!Columns.ContainsKey(Row["table_name"]))
                    Columns[Row["table_name"]] = new HashSet<string>();
                Columns[Row["table_name"]].Add(Row["column_name"]);
            }
        }

        private HashSet<string> EnsureColumns(string Type, IEnumerable<string> Names)
        {
            string T = Table(Type);
            if (!Columns.ContainsKey(T))
            {
                Execute("CREATE TABLE IF NOT EXISTS " + Quote(T) + " (id text PRIMARY KEY)");
                Columns[T] = new HashSet<string> { "id" };
            }
            foreach (string Name in Names.Select(n => n.ToLowerInvariant()))
                if (!Columns[T].Contains(Name))
                {
                    // Every column except the three integer ones is text, whatever the property's
                    // data type, so float and date values sort and compare as text ("10" comes
                    // before "9"), where Aras keeps them in typed columns.
                    Execute("ALTER TABLE " + Quote(T) + " ADD COLUMN IF NOT EXISTS " + Quote(Name) + (IntegerColumns.Contains(Name) ? " integer" : " text"));
                    Columns[T].Add(Name);
                }
            return Columns[T];
        }

        private Dictionary<string, string> Row(string Type, string Id)
        {
            if (!Columns.ContainsKey(Table(Type)))
                return null;
            return Rows("SELECT * FROM " + Quote(Table(Type)) + " WHERE id = @p0", new object[] { Id }).FirstOrDefault();
        }

        private void Insert(string Type, Dictionary<string, string> Values)
        {
            EnsureColumns(Type, Values.Keys);
            List<string> Names = Values.Keys.ToList();
            Execute("INSERT INTO " + Quote(Table(Type)) + " (" + string.Join(", ", Names.Select(Quote)) + ") VALUES (" +
                string.Join(", ", Names.Select((n, i) => IntegerColumns.Contains(n) ? "@p" + i + "::integer" : "@p" + i)) + ")",
                Names.Select(n => (object)Values[n]).ToArray());
        }

        private void Write(string Type, string Id, Dictionary<string, string> Values)
        {
            if (Values.Count == 0)
                return;
            EnsureColumns(Type, Values.Keys);
            List<string> Names = Values.Keys.ToList();
            List<object> Args = Names.Select(n => (object)Values[n]).ToList();
            Args.Add(Id);
            Execute("UPDATE " + Quote(Table(Type)) + " SET " + string.Join(", ", Names.Select((n, i) => Quote(n) + " = @p" + i + (IntegerColumns.Contains(n) ? "::integer" : ""))) +
                " WHERE id = @p" + Names.Count, Args.ToArray());
        }

        private void SeedStore()
        {
            Dictionary<string, string> TypeIds = Seed.ToDictionary(s => s.Split('|')[0], s => NewId());
            foreach (string Entry in Seed)
            {
                string[] Parts = Entry.Split('|');
                Insert("ItemType", new Dictionary<string, string> { { "id", TypeIds[Parts[0]] }, { "name", Parts[0] }, { "keyed_name", Parts[0] },
                    { "label", Parts[0] }, { "is_versionable", Parts[1] == "v" ? "1" : "0" }, { "created_on", Now() } });
                string Properties = Parts[2] + " " + CommonProperties + (Parts[1] == "v" ? VersionProperties : "");
                List<string> Names = new List<string>();
                foreach (string Property in Properties.Split(' ', StringSplitOptions.RemoveEmptyEntries).Distinct())
                {
                    string[] NameType = Property.Split(':');
                    Names.Add(NameType[0]);
                    Dictionary<string, string> Values = new Dictionary<string, string> { { "id", NewId() }, { "source_id", TypeIds[Parts[0]] },
                        { "name", NameType[0] }, { "keyed_name", NameType[0] }, { "label", NameType[0] }, { "created_on", Now() } };
                    char Kind = NameType[1][0];
                    Values["data_type"] = Kind == 's' ? "string" : Kind == 'i' ? "integer" : Kind == 't' ? "text" : Kind == 'd' ? "date" : Kind == 'f' ? "float" : "item";
                    if (Kind == 's')
                        Values["stored_length"] = NameType[1].Substring(1);
                    if (Kind == '@')
                        Values["data_source"] = TypeIds[NameType[1].Substring(1)];
                    Insert("Property", Values);
                }
                EnsureColumns(Parts[0], Names);
            }
            string UserId = NewId(), IdentityId = NewId();
            Insert("User", new Dictionary<string, string> { { "id", UserId }, { "login_name", "admin" }, { "keyed_name", "admin" }, { "created_on", Now() } });
            Insert("Identity", new Dictionary<string, string> { { "id", IdentityId }, { "name", "admin" }, { "keyed_name", "admin" }, { "created_on", Now() } });
            Insert("Alias", new Dictionary<string, string> { { "id", NewId() }, { "source_id", UserId }, { "related_id", IdentityId }, { "created_on", Now() } });
        }

        private static string Now() { return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffffff"); }

        /// <summary>The item properties of a type with the types they point to.</summary>
        private Dictionary<string, string> ItemProperties(string Type)
        {
            if (!ItemProps.TryGetValue(Type, out Dictionary<string, string> Result))
            {
                Result = new Dictionary<string, string>();
                foreach (Dictionary<string, string> P in Rows("SELECT p.name, t.name AS type FROM property p JOIN itemtype s ON s.id = p.source_id " +
                    "JOIN itemtype t ON t.id = p.data_source WHERE s.name = @p0 AND p.data_type = 'item'", new object[] { Type }))
                    Result[P["name"]] = P["type"];
                ItemProps[Type] = Result;
            }
            return Result;
        }

        private bool IsVersionable(string Type)
        {
            if (!Versionable.TryGetValue(Type, out bool Result))
                Versionable[Type] = Result = Rows("SELECT is_versionable FROM itemtype WHERE name = @p0", new object[] { Type })
                    .Any(r => r.GetValueOrDefault("is_versionable") == "1");
            return Result;
        }

        /// <summary>The relationship types whose source_id points to Type.</summary>
        private List<string> RelationshipTypes(string Type)
        {
            return Rows("SELECT s.name FROM property p JOIN itemtype s ON s.id = p.source_id JOIN itemtype t ON t.id = p.data_source " +
                "WHERE p.name = 'source_id' AND p.data_type = 'item' AND t.name = @p0 ORDER BY s.name", new object[] { Type }).Select(r => r["name"]).ToList();
        }

        private void Forget(string Type)
        {
            if (Type == "ItemType" || Type == "Property")
            {
                ItemProps.Clear();
                Versionable.Clear();
            }
        }

        // ------------------------------------------------------------------ results

        private Item Error(string Code, string Message) { return new Item(Inn, Code, Message); }
        private Item NotFound(string Type) { return Error("0", "No items of type " + Type + " found."); }

        private Item Result(XmlDocument Dom, List<XmlElement> Elements, string Type, bool EmptyIsError = true)
        {
            if (Elements.Count == 0 && EmptyIsError)
                return NotFound(Type);
            foreach (XmlElement Element in Elements)
                Dom.DocumentElement.AppendChild(Element);
            return Item.Of(Inn, Dom, Elements);
        }

        private static XmlDocument NewResult()
        {
            XmlDocument Dom = new XmlDocument();
            Dom.AppendChild(Dom.CreateElement("Result"));
            return Dom;
        }

        /// <summary>The item element of a row; the named item properties hold their item inline.</summary>
        private XmlElement Render(XmlDocument Dom, string Type, Dictionary<string, string> Row, ICollection<string> Expand)
        {
            XmlElement Element = Dom.CreateElement("Item");
            Element.SetAttribute("type", Type);
            Element.SetAttribute("id", Row["id"]);
            Dictionary<string, string> Items = ItemProperties(Type);
            foreach (KeyValuePair<string, string> Column in Row)
            {
                XmlElement Property = (XmlElement)Element.AppendChild(Dom.CreateElement(Column.Key));
                if (!Items.TryGetValue(Column.Key, out string Target))
                {
                    Property.InnerText = Column.Value;
                    continue;
                }
                Dictionary<string, string> Referenced = this.Row(Target, Column.Value);
                Property.SetAttribute("type", Target);
                Property.SetAttribute("keyed_name", Referenced == null ? Column.Value : Referenced.GetValueOrDefault("keyed_name", Column.Value));
                if (Target == "ItemType" && Referenced != null)
                    Property.SetAttribute("name", Referenced.GetValueOrDefault("name"));
                if (Referenced != null && Expand.Contains(Column.Key))
                    Property.AppendChild(Render(Dom, Target, Referenced, new string[0]));
                else
                    Property.InnerText = Column.Value;
            }
            return Element;
        }

        private XmlElement Relationships(XmlElement Element)
        {
            return Element["Relationships"] ?? (XmlElement)Element.AppendChild(Element.OwnerDocument.CreateElement("Relationships"));
        }

        // ------------------------------------------------------------------ actions

        internal Item Apply(Item Request)
        {
            if (Request.node == null)
                return Request.isError() ? Request : Error("1", "Empty request.");
            XmlDocument Copy = new XmlDocument();
            XmlElement Req = (XmlElement)Copy.AppendChild(Copy.ImportNode(Request.node, true));
            string Action = Req.GetAttribute("action");
            try
            {
                // No action checks access rights here, unlike Aras, which checks the user's
                // permissions on each item. Nothing a handler has already written is undone when a
                // later step throws, where Aras runs a request in one transaction.
                switch (Action)
                {
                    case "get": return Get(Req);
                    case "add": case "create": return Add(Req);
                    case "merge": return Row(Req.GetAttribute("type"), Req.GetAttribute("id")) == null ? Add(Req) : Update(Req);
                    // edit runs as a plain update here, with no lock taken or released, and update
                    // does not need the caller's lock. In Aras, update needs the item locked by
                    // the user, and edit locks and unlocks around the update.
                    case "update": case "edit": return Update(Req);
                    case "delete": return Delete(Req, false);
                    case "purge": return Delete(Req, true);
                    case "lock": return Lock(Req, true);
                    case "unlock": return Lock(Req, false);
                    case "version": return Version(Req);
                    case "promoteItem": return Promote(Req);
                    case "PE_GetResolvedStructure": return ResolvedStructure(Req);
                    case "PE_GetRelatedParts": return RelatedParts(Req);
                    case "PE_RetrieveCADParts": return RetrieveCadParts(Req);
                }
                if (Inn.Methods.TryGetValue(Action, out Func<Innovator, Item, Item> Method))
                    return Method(Inn, new Item(Inn, Req));
                return Error("1", "Method '" + Action + "' is not defined.");
            }
            catch (Exception Ex) when (Ex is NpgsqlException || Ex is InvalidOperationException || Ex is FormatException)
            {
                return Error("1", Ex.Message);
            }
        }

        private static List<XmlElement> ChildItems(XmlElement Element, string Container)
        {
            XmlElement Parent = Element[Container];
            return Parent == null ? new List<XmlElement>() : Parent.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "Item").ToList();
        }

        private Item Get(XmlElement Req)
        {
            XmlDocument Dom = NewResult();
            return Result(Dom, GetElements(Dom, Req, null), Req.GetAttribute("type"));
        }

        private List<string> Ids(XmlElement Req)
        {
            string Sql = Where(Req, out List<object> Args, "id");
            return Sql == null ? new List<string>() : Rows(Sql, Args).Select(r => r["id"]).ToList();
        }

        /// <summary>The SELECT of a get request: id, property criteria, the current-generation rule, orderBy.</summary>
        private string Where(XmlElement Req, out List<object> Args, string Select = "*")
        {
            Args = new List<object>();
            string Type = Req.GetAttribute("type");
            HashSet<string> Cols = Columns.GetValueOrDefault(Table(Type));
            if (Cols == null)
                return null;
            List<string> Conditions = new List<string>();
            bool ById = Req.GetAttribute("id") != "";
            if (ById)
            {
                Args.Add(Req.GetAttribute("id"));
                Conditions.Add("id = @p" + (Args.Count - 1));
            }
            if (Req.GetAttribute("idlist") != "")
            {
                Args.Add(Req.GetAttribute("idlist").Split(','));
                Conditions.Add("id = ANY(@p" + (Args.Count - 1) + ")");
            }
            foreach (XmlElement Criterion in ById ? new List<XmlElement>() : Req.ChildNodes.OfType<XmlElement>().Where(e => e.Name != "Relationships"))
            {
                string Name = XmlConvert.DecodeName(Criterion.Name).ToLowerInvariant();
                string Column = Cols.Contains(Name) ? Quote(Name) + "::text" : "NULL::text";
                string Condition = Criterion.GetAttribute("condition");
                string Value = Criterion.InnerText;
                if (Name == "id")
                    ById = true;
                if (Criterion["Item"] != null)
                {
                    // a nested item without criteria only names the type of the property
                    XmlElement Nested = Criterion["Item"];
                    if (Nested.GetAttribute("id") == "" && !Nested.ChildNodes.OfType<XmlElement>().Any(e => e.Name != "Relationships"))
                        continue;
                    Args.Add(Nested.GetAttribute("id") != "" && Nested.ChildNodes.Count == 0 ? new List<string> { Nested.GetAttribute("id") } : Ids(Nested));
                    Conditions.Add(Column + " = ANY(@p" + (Args.Count - 1) + ")");
                    continue;
                }
                switch (Condition)
                {
                    case "is not": Conditions.Add(Column + " IS NOT NULL"); continue;
                    case "is": case "is null": Conditions.Add(Column + " IS NULL"); continue;
                }
                if (Value == "")
                {
                    Conditions.Add(Condition == "ne" ? Column + " <> ''" : "COALESCE(" + Column + ", '') = ''");
                    continue;
                }
                Args.Add(Condition == "like" ? Value.Replace('*', '%') : Value);
                // Every condition other than like, ne and the null checks compares for equality
                // here, so gt, lt, in or between act as eq, unlike Aras, which handles them; the
                // values also compare as text.
                Conditions.Add(Condition == "like" ? Column + " ILIKE @p" + (Args.Count - 1)
                    : Condition == "ne" ? "(" + Column + " IS NULL OR " + Column + " <> @p" + (Args.Count - 1) + ")"
                    : Column + " = @p" + (Args.Count - 1));
            }
            if (!ById && IsVersionable(Type) && Cols.Contains("is_current"))
                Conditions.Add("is_current = 1");
            string OrderBy = Req.GetAttribute("orderBy");
            string Order = OrderBy != ""
                ? string.Join(", ", OrderBy.Split(',').Select(o => o.Trim().Split(' ')).Select(o => (Cols.Contains(o[0].ToLowerInvariant()) ? Quote(o[0]) : "id") + (o.Length > 1 ? " " + (o[1].ToUpperInvariant() == "DESC" ? "DESC" : "ASC") : "")))
                : (Cols.Contains("created_on") ? "created_on, id" : "id");
            return "SELECT " + Select + " FROM " + Quote(Table(Type)) + (Conditions.Count > 0 ? " WHERE " + string.Join(" AND ", Conditions) : "") + " ORDER BY " + Order;
        }

        /// <summary>
        /// The items a get request finds, with their nested requests run: Relationships for each
        /// item, related items (and their nested requests) inline, levels of relationships.
        /// </summary>
        private List<XmlElement> GetElements(XmlDocument Dom, XmlElement Req, string SourceId)
        {
            string Type = Req.GetAttribute("type");
            if (SourceId != null)
            {
                XmlElement Source = Req["source_id"] ?? (XmlElement)Req.AppendChild(Req.OwnerDocument.CreateElement("source_id"));
                Source.InnerText = SourceId;
            }
            string Sql = Where(Req, out List<object> Args);
            if (Sql == null)
                return new List<XmlElement>();
            List<string> Expand = new List<string>();
            // select only decides which item properties come inline here; every column of the row
            // is still returned, unlike Aras, which returns just the selected properties.
            foreach (string Select in Req.GetAttribute("select").Split(','))
                if (Select.Contains("("))
                    Expand.Add(Select.Trim().Substring(0, Select.Trim().IndexOf('(')));
            if (ItemProperties(Type).ContainsKey("related_id"))
                Expand.Add("related_id");
            int.TryParse(Req.GetAttribute("levels"), out int Levels);
            List<XmlElement> Found = new List<XmlElement>();
            foreach (Dictionary<string, string> Row in Rows(Sql, Args))
            {
                XmlElement Element = Render(Dom, Type, Row, Expand);
                foreach (XmlElement Property in Req.ChildNodes.OfType<XmlElement>().Where(e => e.Name != "Relationships" && e["Item"] != null && Row.ContainsKey(e.Name)))
                {
                    // a nested request for an item property: that item with its own nested requests
                    XmlElement Nested = (XmlElement)Property["Item"].CloneNode(true);
                    Nested.SetAttribute("id", Row[Property.Name]);
                    XmlElement Target = Element[Property.Name];
                    List<XmlElement> Inline = GetElements(Dom, Nested, null);
                    if (Inline.Count == 0)
                        continue;
                    Target.RemoveAll();
                    Target.SetAttribute("type", Nested.GetAttribute("type"));
                    Target.AppendChild(Inline[0]);
                }
                foreach (XmlElement Nested in ChildItems(Req, "Relationships"))
                {
                    XmlElement Copy = (XmlElement)Nested.CloneNode(true);
                    if (Copy.GetAttribute("action") == "")
                        Copy.SetAttribute("action", "get");
                    foreach (XmlElement Relationship in GetElements(Dom, Copy, Row["id"]))
                        Relationships(Element).AppendChild(Relationship);
                }
                if (Levels > 0)
                    foreach (string RelationshipType in RelationshipTypes(Type))
                    {
                        XmlElement All = Req.OwnerDocument.CreateElement("Item");
                        All.SetAttribute("type", RelationshipType);
                        All.SetAttribute("levels", (Levels - 1).ToString());
                        foreach (XmlElement Relationship in GetElements(Dom, All, Row["id"]))
                            Relationships(Element).AppendChild(Relationship);
                    }
                Found.Add(Element);
            }
            return Found;
        }

        /// <summary>The column values of an add or update request, nested items added first.</summary>
        private Dictionary<string, string> Values(XmlElement Req, bool KeepSystem)
        {
            Dictionary<string, string> Result = new Dictionary<string, string>();
            foreach (XmlElement Property in Req.ChildNodes.OfType<XmlElement>())
            {
                if (Property.Name == "Relationships" || (!KeepSystem && ReadOnly.Contains(Property.Name)))
                    continue;
                XmlElement Nested = Property["Item"];
                string Value = Property.InnerText;
                if (Nested != null)
                {
                    string NestedAction = Nested.GetAttribute("action");
                    Value = NestedAction == "" ? Nested.GetAttribute("id") : NestedAction == "get" ? Ids(Nested).FirstOrDefault() : Apply(new Item(Inn, Nested)).getID();
                }
                Result[XmlConvert.DecodeName(Property.Name).ToLowerInvariant()] = Value == "" ? null : Value;
            }
            return Result;
        }

        private static string KeyedName(Dictionary<string, string> Values)
        {
            foreach (string Name in new[] { "item_number", "filename", "login_name", "name", "label" })
                if (!string.IsNullOrEmpty(Values.GetValueOrDefault(Name)))
                    return Values[Name];
            return Values["id"];
        }

        private Item Add(XmlElement Req)
        {
            string Type = Req.GetAttribute("type");
            Dictionary<string, string> Values = this.Values(Req, true);
            Values["id"] = Req.GetAttribute("id") != "" ? Req.GetAttribute("id") : (Values.GetValueOrDefault("id") ?? NewId());
            Values["created_on"] = Now();
            Values["created_by_id"] = Inn.getUserID();
            // keyed_name comes from the first filled property of a fixed list, not from the keyed
            // name order that Aras reads from the ItemType's properties.
            if (!Values.ContainsKey("keyed_name") || Values["keyed_name"] == null)
                Values["keyed_name"] = KeyedName(Values);
            if (IsVersionable(Type))
            {
                Values["config_id"] = Values["id"];
                Values["generation"] = "1";
                Values["is_current"] = "1";
                Values["major_rev"] = "A";
                Values["state"] = "Preliminary";
                Values["is_released"] = "0";
            }
            Insert(Type, Values);
            Forget(Type);
            NestedRelationships(Req, Values["id"]);
            RunEvent(Type, "onAfterAdd", Req, Values["id"]);
            return Get(Type, Values["id"]);
        }

        private Item Get(string Type, string Id)
        {
            XmlDocument Dom = NewResult();
            XmlElement Req = Dom.CreateElement("Item");
            Req.SetAttribute("type", Type);
            Req.SetAttribute("id", Id);
            return Result(Dom, GetElements(Dom, Req, null), Type);
        }

        private void NestedRelationships(XmlElement Req, string SourceId)
        {
            foreach (XmlElement Nested in ChildItems(Req, "Relationships"))
            {
                string NestedId = Nested.GetAttribute("id");
                if (CopiedIds.ContainsKey(NestedId))
                    Nested.SetAttribute("id", CopiedIds[NestedId]);
                string Action = Nested.GetAttribute("action");
                if (Action == "" || Action == "get")
                    continue;
                if (Action == "add" || Action == "create" || Action == "merge")
                {
                    XmlElement Source = Nested["source_id"] ?? (XmlElement)Nested.AppendChild(Nested.OwnerDocument.CreateElement("source_id"));
                    Source.InnerText = SourceId;
                }
                Item Result = Apply(new Item(Inn, Nested));
                if (Result.isError())
                    throw new InvalidOperationException(Result.getErrorString());
            }
        }

        private void RunEvent(string Type, string Event, XmlElement Req, string Id)
        {
            if (Inn.ServerEvents.TryGetValue(Type + " " + Event, out string MethodName) && Inn.Methods.TryGetValue(MethodName, out Func<Innovator, Item, Item> Method))
            {
                Item Context = new Item(Inn, (XmlElement)Req.CloneNode(true));
                Context.setID(Id);
                Item Result = Method(Inn, Context);
                if (Result != null && Result.isError())
                    throw new InvalidOperationException(Result.getErrorString());
            }
        }

        /// <summary>The row a request names; an error item when there is none or another user holds its lock.</summary>
        private Item Target(XmlElement Req, out Dictionary<string, string> Row)
        {
            Row = this.Row(Req.GetAttribute("type"), Req.GetAttribute("id"));
            if (Row == null)
                return NotFound(Req.GetAttribute("type"));
            string LockedBy = Row.GetValueOrDefault("locked_by_id");
            return !string.IsNullOrEmpty(LockedBy) && LockedBy != Inn.getUserID() ? Error("1", LockedError) : null;
        }

        private Item Update(XmlElement Req)
        {
            string Type = Req.GetAttribute("type");
            Item Refused = Target(Req, out Dictionary<string, string> Row);
            if (Refused != null)
                return Refused;
            string Id = Row["id"];
            if (IsVersionable(Type) && Req.GetAttribute("version") != "0" && Row.GetValueOrDefault("new_version") != "1")
            {
                // the first save since the item was locked makes a new generation, which keeps the lock
                CopiedIds = new Dictionary<string, string>();
                Id = NewGeneration(Type, Row, true);
                if (Row.ContainsKey("locked_by_id"))
                    Write(Type, Id, new Dictionary<string, string> { { "new_version", "1" } });
            }
            Dictionary<string, string> Values = this.Values(Req, false);
            if (Values.Keys.Any(k => k == "item_number" || k == "name" || k == "filename" || k == "login_name" || k == "label"))
            {
                Dictionary<string, string> Merged = new Dictionary<string, string>(Row);
                foreach (KeyValuePair<string, string> Value in Values)
                    Merged[Value.Key] = Value.Value;
                Merged.Remove("keyed_name");
                Values["keyed_name"] = KeyedName(Merged);
            }
            Write(Type, Id, Values);
            Forget(Type);
            NestedRelationships(Req, Id);
            return Get(Type, Id);
        }

        /// <summary>
        /// Copies a row as the next generation of its configuration, which becomes the current one;
        /// with Relationships, the relationships of the old generation are copied to it.
        /// </summary>
        private string NewGeneration(string Type, Dictionary<string, string> Row, bool WithRelationships)
        {
            Dictionary<string, string> Values = new Dictionary<string, string>(Row);
            Values["id"] = NewId();
            Values["generation"] = Rows("SELECT MAX(generation) + 1 AS g FROM " + Quote(Table(Type)) + " WHERE config_id = @p0", new object[] { Row["config_id"] })[0]["g"];
            Values["created_on"] = Now();
            Execute("UPDATE " + Quote(Table(Type)) + " SET is_current = 0, locked_by_id = NULL WHERE config_id = @p0", Row["config_id"]);
            Values["is_current"] = "1";
            Insert(Type, Values);
            if (WithRelationships)
                CopyRelationships(Type, Row["id"], Values["id"]);
            return Values["id"];
        }

        private void CopyRelationships(string Type, string OldId, string NewId)
        {
            foreach (string RelationshipType in RelationshipTypes(Type))
                foreach (Dictionary<string, string> Relationship in Rows("SELECT * FROM " + Quote(Table(RelationshipType)) + " WHERE source_id = @p0 ORDER BY created_on, id", new object[] { OldId }))
                {
                    Dictionary<string, string> Copy = new Dictionary<string, string>(Relationship);
                    Copy["id"] = Server.NewId();
                    Copy["source_id"] = NewId;
                    Insert(RelationshipType, Copy);
                    CopiedIds[Relationship["id"]] = Copy["id"];
                    CopyRelationships(RelationshipType, Relationship["id"], Copy["id"]);
                }
        }

        private Item Delete(XmlElement Req, bool Purge)
        {
            string Type = Req.GetAttribute("type");
            Item Refused = Target(Req, out Dictionary<string, string> Row);
            if (Refused != null)
                return Refused;
            Item Deleted = Get(Type, Row["id"]);
            List<string> Ids = !Purge && IsVersionable(Type)
                ? Rows("SELECT id FROM " + Quote(Table(Type)) + " WHERE config_id = @p0", new object[] { Row["config_id"] }).Select(r => r["id"]).ToList()
                : new List<string> { Row["id"] };
            foreach (string Id in Ids)
                DeleteRow(Type, Id);
            if (Purge && Row.GetValueOrDefault("is_current") == "1")
                Execute("UPDATE " + Quote(Table(Type)) + " SET is_current = 1 WHERE config_id = @p0 AND generation = (SELECT MAX(generation) FROM " +
                    Quote(Table(Type)) + " WHERE config_id = @p0)", Row["config_id"]);
            Forget(Type);
            RunEvent(Type, "onAfterDelete", Deleted.node, Row["id"]);
            return Deleted;
        }

        private void DeleteRow(string Type, string Id)
        {
            foreach (string RelationshipType in RelationshipTypes(Type))
                if (Columns.ContainsKey(Table(RelationshipType)))
                    foreach (Dictionary<string, string> Relationship in Rows("SELECT id FROM " + Quote(Table(RelationshipType)) + " WHERE source_id = @p0", new object[] { Id }))
                        DeleteRow(RelationshipType, Relationship["id"]);
            Execute("DELETE FROM " + Quote(Table(Type)) + " WHERE id = @p0", Id);
        }

        private Item Lock(XmlElement Req, bool Lock)
        {
            string Type = Req.GetAttribute("type");
            Item Refused = Target(Req, out Dictionary<string, string> Row);
            if (Refused != null)
                return Refused;
            if (Lock != Row.ContainsKey("locked_by_id"))
            {
                Dictionary<string, string> Values = new Dictionary<string, string> { { "locked_by_id", Lock ? Inn.getUserID() : null } };
                if (IsVersionable(Type))
                    Values["new_version"] = Lock ? "0" : null;
                Write(Type, Row["id"], Values);
            }
            return Get(Type, Row["id"]);
        }

        private Item Version(XmlElement Req)
        {
            string Type = Req.GetAttribute("type");
            Item Refused = Target(Req, out Dictionary<string, string> Row);
            if (Refused != null)
                return Refused;
            if (Row.GetValueOrDefault("is_released") == "1")
            {
                // a released item starts the next revision
                string Rev = Row.GetValueOrDefault("major_rev", "A");
                Row["major_rev"] = Rev.Length == 1 && Rev[0] < 'Z' ? ((char)(Rev[0] + 1)).ToString() : Rev + "A";
                Row["state"] = "Preliminary";
                Row["is_released"] = "0";
            }
            if (Row.ContainsKey("locked_by_id"))
                Row["new_version"] = "1";
            return Get(Type, NewGeneration(Type, Row, false));
        }

        private Item Promote(XmlElement Req)
        {
            string Type = Req.GetAttribute("type");
            Dictionary<string, string> Row = this.Row(Type, Req.GetAttribute("id"));
            if (Row == null)
                return NotFound(Type);
            string State = Req["state"] != null ? Req["state"].InnerText : Req.GetAttribute("state");
            // Any state is written without a lock or life cycle check, and is_released follows
            // only the state name Released. Aras checks the transition and takes the released flag
            // from the life cycle state.
            Write(Type, Row["id"], new Dictionary<string, string> { { "state", State }, { "is_released", State == "Released" ? "1" : "0" } });
            return Get(Type, Row["id"]);
        }

        // ------------------------------------------------------------------ server actions

        /// <summary>
        /// The structure below an item over one relationship type, repeatTimes levels deep;
        /// resolution AsSaved keeps the stored related generation, any other takes the current one.
        /// </summary>
        private Item ResolvedStructure(XmlElement Req)
        {
            string Type = Req.GetAttribute("type");
            XmlElement Relationship = ChildItems(Req, "Relationships").FirstOrDefault();
            Dictionary<string, string> Row = this.Row(Type, Req.GetAttribute("id"));
            if (Row == null || Relationship == null)
                return NotFound(Type);
            int.TryParse(Relationship.GetAttribute("repeatTimes"), out int Levels);
            XmlDocument Dom = NewResult();
            XmlElement Root = Render(Dom, Type, Row, new string[0]);
            Resolve(Dom, Root, Relationship, Req.GetAttribute("resolution") == "AsSaved", Math.Max(Levels, 1));
            return Result(Dom, new List<XmlElement> { Root }, Type);
        }

        private void Resolve(XmlDocument Dom, XmlElement Parent, XmlElement Relationship, bool AsSaved, int Levels)
        {
            XmlElement Request = Dom.CreateElement("Item");
            Request.SetAttribute("type", Relationship.GetAttribute("type"));
            if (Relationship["classification"] != null)
                Request.AppendChild(Dom.ImportNode(Relationship["classification"], true));
            XmlElement Container = Relationships(Parent);
            foreach (XmlElement Found in GetElements(Dom, Request, Parent.GetAttribute("id")))
            {
                XmlElement Related = Found["related_id"];
                XmlElement Child = Related["Item"];
                if (Child != null && !AsSaved)
                {
                    string RelatedType = Related.GetAttribute("type");
                    Dictionary<string, string> Current = Rows("SELECT * FROM " + Quote(Table(RelatedType)) + " WHERE config_id = @p0 AND is_current = 1",
                        new object[] { Child["config_id"]?.InnerText ?? "" }).FirstOrDefault();
                    if (Current != null)
                    {
                        Related.RemoveAll();
                        Related.SetAttribute("type", RelatedType);
                        Related.SetAttribute("keyed_name", Current.GetValueOrDefault("keyed_name", Current["id"]));
                        Child = (XmlElement)Related.AppendChild(Render(Dom, RelatedType, Current, new string[0]));
                    }
                }
                if (Child != null && Levels > 1)
                    Resolve(Dom, Child, Relationship, AsSaved, Levels - 1);
                Container.AppendChild(Found);
            }
        }

        /// <summary>The item with the relationships of the requested type whose related item it is.</summary>
        private Item RelatedParts(XmlElement Req)
        {
            string Type = Req.GetAttribute("type");
            XmlElement Relationship = ChildItems(Req, "Relationships").FirstOrDefault();
            Dictionary<string, string> Row = this.Row(Type, Req.GetAttribute("id"));
            if (Row == null || Relationship == null)
                return NotFound(Type);
            XmlDocument Dom = NewResult();
            XmlElement Request = Dom.CreateElement("Item");
            Request.SetAttribute("type", Relationship.GetAttribute("type"));
            Request.AppendChild(Dom.CreateElement("related_id")).InnerText = Row["id"];
            List<XmlElement> Found = GetElements(Dom, Request, null);
            if (Found.Count == 0)
                return NotFound(Type);
            XmlElement Root = Render(Dom, Type, Row, new string[0]);
            foreach (XmlElement Element in Found)
                Relationships(Root).AppendChild(Element);
            return Result(Dom, new List<XmlElement> { Root }, Type);
        }

        /// <summary>The Part CAD relationships of a CAD document; none is an empty result.</summary>
        private Item RetrieveCadParts(XmlElement Req)
        {
            XmlDocument Dom = NewResult();
            XmlElement Request = Dom.CreateElement("Item");
            Request.SetAttribute("type", "Part CAD");
            Request.AppendChild(Dom.CreateElement("related_id")).InnerText = Req.GetAttribute("id");
            return Result(Dom, GetElements(Dom, Request, null), "Part CAD", false);
        }

        // ------------------------------------------------------------------ SQL

        /// <summary>Runs SQL Server text on PostgreSQL: [NAME] -> NAME, SELECT TOP n -> LIMIT n.</summary>
        internal Item ApplySql(string Sql)
        {
            // Only square brackets and a leading TOP n are rewritten for PostgreSQL; other SQL
            // Server syntax is passed on as written. Aras instead hands the text unchanged to its
            // SQL Server database.
            string Text = Regex.Replace(Sql, @"\[([^\]]+)\]", "$1");
            Match Top = Regex.Match(Text, @"^\s*SELECT\s+TOP\s+(\d+)\s", RegexOptions.IgnoreCase);
            if (Top.Success)
                Text = "SELECT " + Text.Substring(Top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + Top.Groups[1].Value;
            try
            {
                XmlDocument Dom = NewResult();
                List<XmlElement> Found = new List<XmlElement>();
                foreach (Dictionary<string, string> Row in Rows(Text, new object[0]))
                {
                    XmlElement Element = Dom.CreateElement("Item");
                    foreach (KeyValuePair<string, string> Column in Row)
                        Element.AppendChild(Dom.CreateElement(Column.Key)).InnerText = Column.Value;
                    Found.Add(Element);
                }
                LoadColumns();
                return Result(Dom, Found, "", false);
            }
            catch (NpgsqlException Ex)
            {
                return Error("1", Ex.Message);
            }
        }
    }
}
