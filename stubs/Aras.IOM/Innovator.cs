// Stand-in for the Aras Innovator server API (Aras.IOM): the Innovator class, the session of one
// user on the stand-in server (Server.cs), which keeps its items in PostgreSQL.
using System;
using System.Collections.Generic;
using System.Xml;

namespace Aras.IOM
{
    public class Innovator
    {
        /// <summary>Server methods by name: run by applyMethod and by items whose action names them.</summary>
        public readonly Dictionary<string, Func<Innovator, Item, Item>> Methods = new Dictionary<string, Func<Innovator, Item, Item>>();

        /// <summary>Server events: "ItemType onAfterAdd" or "ItemType onAfterDelete" to a method name.</summary>
        public readonly Dictionary<string, string> ServerEvents = new Dictionary<string, string>();

        internal readonly Server Server;
        private readonly string LoginName;
        private string UserId;

        /// <summary>
        /// A session of the user LoginName. The connection string comes from ARAS_STANDIN_DB unless
        /// given; the database is created and seeded when missing.
        /// </summary>
        public Innovator(string LoginName, string ConnectionString = null)
        {
            this.LoginName = LoginName;
            Server = new Server(this, ConnectionString ?? Environment.GetEnvironmentVariable("ARAS_STANDIN_DB")
                ?? "Host=localhost;Username=postgres;Password=postgres;Database=pwbserver");
        }

        public string getUserID()
        {
            if (UserId == null)
            {
                Item User = newItem("User", "get");
                User.setProperty("login_name", LoginName);
                User = User.apply();
                if (User.isError())
                    throw new InvalidOperationException("There is no User with login_name '" + LoginName + "'.");
                UserId = User.getID();
            }
            return UserId;
        }

        public Item newItem()
        {
            XmlDocument Dom = new XmlDocument();
            return new Item(this, (XmlElement)Dom.AppendChild(Dom.CreateElement("Item")));
        }

        public Item newItem(string ItemType)
        {
            Item Result = newItem();
            Result.setType(ItemType);
            return Result;
        }

        public Item newItem(string ItemType, string Action)
        {
            Item Result = newItem(ItemType);
            Result.setAttribute("action", Action);
            return Result;
        }

        public Item newError(string Message)
        {
            return new Item(this, "1", Message);
        }

        /// <summary>The item of that type and id, of any generation; null when there is none.</summary>
        public Item getItemById(string ItemType, string Id)
        {
            if (string.IsNullOrEmpty(Id))
                return null;
            Item Request = newItem(ItemType, "get");
            Request.setID(Id);
            Item Result = Request.apply();
            return Result.isError() && Result.getErrorCode() == "0" ? null : Result;
        }

        public Item getItemByKeyedName(string ItemType, string KeyedName)
        {
            Item Request = newItem(ItemType, "get");
            Request.setProperty("keyed_name", KeyedName);
            return Request.apply();
        }

        /// <summary>
        /// Applies each Item of an AML document; the results of all are one list. An error other
        /// than "nothing found" is returned as it is.
        /// </summary>
        public Item applyAML(string Aml)
        {
            XmlDocument Request = new XmlDocument();
            Request.LoadXml(Aml);
            XmlDocument Dom = new XmlDocument();
            XmlElement Root = (XmlElement)Dom.AppendChild(Dom.CreateElement("Result"));
            List<XmlElement> Found = new List<XmlElement>();
            Item LastError = null;
            foreach (XmlNode Child in Request.DocumentElement.Name == "Item" ? (XmlNode)Request : Request.DocumentElement)
            {
                if (!(Child is XmlElement) || Child.Name != "Item")
                    continue;
                Item Result = new Item(this, (XmlElement)Child).apply();
                if (Result.isError())
                {
                    if (Result.getErrorCode() != "0")
                        return Result;
                    LastError = Result;
                    continue;
                }
                for (int i = 0; i < Result.getItemCount(); i++)
                    Found.Add((XmlElement)Root.AppendChild(Dom.ImportNode(Result.getItemByIndex(i).node, true)));
            }
            if (Found.Count == 0 && LastError != null && Request.DocumentElement.SelectNodes("Item").Count <= 1)
                return LastError;
            return Item.Of(this, Dom, Found);
        }

        public Item applySQL(string Sql)
        {
            return Server.ApplySql(Sql);
        }

        public Item applyMethod(string MethodName, string Body)
        {
            Item Request = newItem("Method", MethodName);
            Request.node.InnerXml = Body;
            return Request.apply();
        }
    }
}
