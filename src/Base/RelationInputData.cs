/*
 * Parses one relation element of a client request into plain values: OBID, class, left and right
 * IDs and classes, dialog attributes and an optional left object. Each simple value is the text of
 * the child "a" element whose name attribute matches, so Left, Class1, Right and Class2 describe
 * the two ends. All parsing happens in the constructor, and the properties only return the stored
 * values.
 */
namespace PwbServerAddin.Base
{
    using System;
    using System.Collections.Generic;
    using System.Xml;

    /// <summary>Class RelationInputData</summary>
    public class RelationInputData
    {
        private string _Obid;
        private string _Class;
        private string _LeftId;
        private string _LeftClass;
        private string _RightId;
        private string _RightClass;
        private IDictionary<string, string> _DialogAttributes;
        private ObjectInputData _LeftObject;

        /// <summary>Initializes a new instance of the <see cref="RelationInputData" /> class.</summary>
        /// <param name="RelationTag">The relation tag.</param>
        public RelationInputData(
            XmlElement RelationTag)
        {
            ArasUtil au = new ArasUtil();
            // The tag is checked for null before any XPath lookup runs on it.
            au.CheckForNull(RelationTag);

            PwbArasCommon.XmlUtil XmlUtilObj = new PwbArasCommon.XmlUtil();
            // Example: a child <a name="Left">ID1</a> under the tag gives LeftId "ID1".
            this._Obid =
                XmlUtilObj.GetNodeValueByXPath(RelationTag, "a[@name=\"OBID\"]");
            this._Class =
                XmlUtilObj.GetNodeValueByXPath(RelationTag, "a[@name=\"Class\"]");
            this._LeftId =
                XmlUtilObj.GetNodeValueByXPath(RelationTag, "a[@name=\"Left\"]");
            this._LeftClass =
                XmlUtilObj.GetNodeValueByXPath(RelationTag, "a[@name=\"Class1\"]");
            this._RightId =
                XmlUtilObj.GetNodeValueByXPath(RelationTag, "a[@name=\"Right\"]");
            this._RightClass =
                XmlUtilObj.GetNodeValueByXPath(RelationTag, "a[@name=\"Class2\"]");
            // Without a "d" child the dialog attributes become a new empty dictionary rather than
            // null. Callers such as CreateRelation add entries to this dictionary.
            XmlNode NodeWithDialogAttributes = RelationTag.SelectSingleNode("d");
            if (NodeWithDialogAttributes != null)
            {
                this._DialogAttributes = XmlUtilObj.GetDialogNodeValues(NodeWithDialogAttributes);
            }
            else
            {
                this._DialogAttributes = new Dictionary<string, string>();
            }
            // The "leftObject" child is optional; without it, LeftObject stays null.
            XmlNode LeftObjectNode = RelationTag.SelectSingleNode("leftObject");
            if (LeftObjectNode != null)
            {
                _LeftObject = GetLeftObject(LeftObjectNode);
            }
            else
            {
                _LeftObject = null;
            }
        }

        /// <summary>
        /// Returns null when "leftObject" has no "o" child, wraps an element in ObjectInputData,
        /// and throws ArgumentException for any other kind of node.
        /// </summary>
        private ObjectInputData GetLeftObject(XmlNode LeftObjectNode)
        {
            XmlNode ObjectDataNode = LeftObjectNode.SelectSingleNode(
                "o");
            if (ObjectDataNode == null)
                return null;
            else if (ObjectDataNode is XmlElement)
            {
                return new ObjectInputData((XmlElement)ObjectDataNode);
            }
            else
            {
                throw new ArgumentException(
                    "Cannot load left object: Node + '" + ObjectDataNode.OuterXml + "' is not an XmlElement");
            }
        }

        /// <summary>
        /// Gets the obid.
        /// </summary>
        /// <value>The obid.</value>
        public String Obid
        {
            get
            {
                return this._Obid;
            }
        }

        /// <summary>
        /// Gets the class.
        /// </summary>
        /// <value>The class.</value>
        public String Class
        {
            get
            {
                return this._Class;
            }
        }

        /// <summary>
        /// Gets the left id.
        /// </summary>
        /// <value>The left id.</value>
        public String LeftId
        {
            get { return this._LeftId; }
        }

        /// <summary>
        /// Gets the left class.
        /// </summary>
        /// <value>The left class.</value>
        public String LeftClass
        {
            get { return this._LeftClass; }
        }

        /// <summary>
        /// Gets the right id.
        /// </summary>
        /// <value>The right id.</value>
        public String RightId
        {
            get { return this._RightId; }
        }

        /// <summary>
        /// Gets the right class.
        /// </summary>
        /// <value>The right class.</value>
        public String RightClass
        {
            get { return this._RightClass; }
        }


        /// <summary>
        /// Gets the dialog attributes.
        /// </summary>
        /// <value>The dialog attributes.</value>
        public IDictionary<string, string> DialogAttributes
        {
            get
            {
                return _DialogAttributes;
            }
        }

        public ObjectInputData LeftObject
        {
            get
            {
                return _LeftObject;
            }
        }
    }
}
