// Stand-in for the Aras Innovator server API (Aras.IOM): the Item class, written from the add-in's
// call sites. An Item holds the XML of one item, of a result list or of an error; what the server
// does with it is in Server.cs.
using System.Collections.Generic;
using System.Xml;

namespace Aras.IOM
{
    /// <summary>
    /// Holds one item, a result list (Nodes) or an error (ErrorCode and ErrorString, with node left
    /// null) as XML, and hands apply to the session's Server. Getters read the child elements of
    /// node, and a property that holds a nested Item reads as that item's id.
    /// </summary>
    public class Item
    {
        public XmlDocument dom;
        public XmlElement node;
        internal List<XmlElement> Nodes;
        internal Innovator Inn;
        internal string ErrorCode, ErrorString;

        internal Item(Innovator Inn, XmlElement Node)
        {
            this.Inn = Inn;
            node = Node;
            dom = Node?.OwnerDocument;
        }

        internal Item(Innovator Inn, string Code, string Message)
        {
            this.Inn = Inn;
            // An error item carries an empty dom in this stub, so its XML shows no fault, unlike
            // Aras, whose error items hold a SOAP Fault in dom.
            dom = new XmlDocument();
            ErrorCode = Code;
            ErrorString = Message;
        }

        /// <summary>A single item for one element, a collection for none or several.</summary>
        internal static Item Of(Innovator Inn, XmlDocument Dom, List<XmlElement> Elements)
        {
            if (Elements.Count == 1)
                return new Item(Inn, Elements[0]);
            return new Item(Inn, Elements.Count > 0 ? Elements[0] : null) { dom = Dom, Nodes = Elements };
        }

        private XmlElement Prop(string Name)
        {
            if (node == null)
                return null;
            foreach (XmlNode Child in node.ChildNodes)
                if (Child is XmlElement && Child.Name == Name)
                    return (XmlElement)Child;
            return null;
        }

        private XmlElement NewProp(string Name)
        {
            XmlElement Element = Prop(Name);
            if (Element == null)
                Element = (XmlElement)node.AppendChild(dom.CreateElement(Name));
            return Element;
        }

        public Item apply()
        {
            return Inn.Server.Apply(this);
        }

        public Item apply(string Action)
        {
            setAttribute("action", Action);
            return apply();
        }

        public string getProperty(string Name)
        {
            XmlElement Element = Prop(Name);
            if (Element == null)
                return null;
            XmlElement Nested = Element["Item"];
            return Nested != null ? Nested.GetAttribute("id") : Element.InnerText;
        }

        public string getProperty(string Name, string DefaultValue)
        {
            return getProperty(Name) ?? DefaultValue;
        }

        public void setProperty(string Name, string Value)
        {
            NewProp(Name).InnerText = Value ?? "";
        }

        public void setAttribute(string Name, string Value)
        {
            node.SetAttribute(Name, Value);
        }

        public string getID()
        {
            if (node == null)
                return "";
            string Id = node.GetAttribute("id");
            return Id != "" ? Id : (getProperty("id") ?? "");
        }

        public void setID(string Id)
        {
            setAttribute("id", Id);
        }

        public string getType()
        {
            return node == null ? "" : node.GetAttribute("type");
        }

        public void setType(string Type)
        {
            setAttribute("type", Type);
        }

        public int getItemCount()
        {
            if (isError())
                return 0;
            return Nodes != null ? Nodes.Count : (node != null ? 1 : 0);
        }

        public Item getItemByIndex(int Index)
        {
            return new Item(Inn, Nodes != null ? Nodes[Index] : (Index == 0 ? node : null));
        }

        public bool isCollection()
        {
            return Nodes != null;
        }

        public bool isError()
        {
            return ErrorString != null;
        }

        public string getErrorCode() { return ErrorCode; }
        public string getErrorString() { return ErrorString; }
        /// <summary>
        /// This and getErrorSource always give empty text in this stub, while Aras reads both from
        /// the fault the server returned.
        /// </summary>
        public string getErrorDetail() { return ""; }
        public string getErrorSource() { return ""; }

        public Item getItemsByXPath(string XPath)
        {
            if (isError())
                return this;
            XmlNode Context = XPath.StartsWith("/") || node == null ? dom : node;
            List<XmlElement> Found = new List<XmlElement>();
            foreach (XmlNode Match in Context.SelectNodes(XPath))
                if (Match is XmlElement)
                    Found.Add((XmlElement)Match);
            return Of(Inn, dom, Found);
        }

        public Item getPropertyItem(string Name)
        {
            XmlElement Element = Prop(Name);
            if (Element == null)
                return null;
            if (Element["Item"] != null)
                return new Item(Inn, Element["Item"]);
            if (Element.InnerText == "")
                return null;
            Item Reference = Inn.newItem(Element.GetAttribute("type"));
            Reference.setID(Element.InnerText);
            return Reference;
        }

        public void setPropertyItem(string Name, Item Value)
        {
            XmlElement Element = NewProp(Name);
            Element.RemoveAll();
            Element.AppendChild(dom.ImportNode(Value.node, true));
        }

        public Item getRelatedItem()
        {
            return getPropertyItem("related_id");
        }

        public Item getRelationships(string RelationshipType)
        {
            return getItemsByXPath("Relationships/Item[@type='" + RelationshipType + "']");
        }

        public Item fetchRelationships(string RelationshipType)
        {
            Item Request = Inn.newItem(RelationshipType, "get");
            Request.setProperty("source_id", getID());
            Item Found = Request.apply();
            if (Found.isError() && Found.getErrorCode() != "0")
                return Found;
            XmlDocument Own = new XmlDocument();
            XmlElement Copy = (XmlElement)Own.AppendChild(Own.ImportNode(node, true));
            XmlElement Relationships = Copy["Relationships"] ?? (XmlElement)Copy.AppendChild(Own.CreateElement("Relationships"));
            for (int i = 0; i < Found.getItemCount(); i++)
                Relationships.AppendChild(Own.ImportNode(Found.getItemByIndex(i).node, true));
            return new Item(Inn, Copy);
        }

        public Item addRelationship(Item Relationship)
        {
            XmlElement Relationships = node["Relationships"] ?? (XmlElement)node.AppendChild(dom.CreateElement("Relationships"));
            Relationships.AppendChild(dom.ImportNode(Relationship.node, true));
            return Relationship;
        }

        /// <summary>0 unlocked, 1 locked by the session's user, 2 locked by someone else.</summary>
        public int getLockStatus()
        {
            string LockedBy = getProperty("locked_by_id");
            if (string.IsNullOrEmpty(LockedBy))
                return 0;
            return LockedBy == Inn.getUserID() ? 1 : 2;
        }

        public Item lockItem()
        {
            Item Request = Inn.newItem(getType(), "lock");
            Request.setID(getID());
            return Request.apply();
        }

        public Item promote(string State, string Comment)
        {
            Item Request = Inn.newItem(getType(), "promoteItem");
            Request.setID(getID());
            Request.setProperty("state", State);
            Request.setProperty("comments", Comment);
            return Request.apply();
        }

        public string getResult()
        {
            return isError() || node == null ? "" : node.InnerText;
        }

        public void loadAML(string Aml)
        {
            dom = new XmlDocument();
            dom.LoadXml(Aml);
            node = dom.DocumentElement.Name == "Item" ? dom.DocumentElement : dom.DocumentElement["Item"];
            Nodes = null;
        }

        public void setPropertyCondition(string Name, string Condition)
        {
            NewProp(Name).SetAttribute("condition", Condition);
        }

        public string getPropertyCondition(string Name)
        {
            XmlElement Element = Prop(Name);
            return Element == null ? null : Element.GetAttribute("condition");
        }

        public string getPropertyAttribute(string Name, string Attribute)
        {
            XmlElement Element = Prop(Name);
            return Element == null ? null : Element.GetAttribute(Attribute);
        }

        public override string ToString()
        {
            return node != null ? node.OuterXml : dom.OuterXml;
        }
    }
}
