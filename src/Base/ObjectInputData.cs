/*
 * Parses one object element of a request into read-only values: its OBID and Class child values,
 * the dialog attributes from its "d" child, the relations listed under "rightRelations", and two
 * flag attributes. All parsing happens in the constructor, so the getters only hand back what was
 * read then. A missing "d" or "rightRelations" child gives an empty dictionary or list rather than
 * null. UpdateItem builds one of these from an incoming "o" element and uses its class, id and
 * dialog attributes to find and change the stored item.
 */
using PwbArasCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace PwbServerAddin.Base
{
    public class ObjectInputData
    {
        /// <summary>
        /// Both flags are read from attributes on the object element itself, not from "a" children;
        /// XmlElement.GetAttribute returns an empty string when the attribute is absent.
        /// </summary>
        private const string ATTR_CREATE_NEW_VERSION = "PwbCreateNewVersion";
        private const string ATTR_CREATED_NEW_REVISION = "PwbCreatedNewRevision";
        
        private string _Obid;
        private string _Class;
        private List<RelationInputData> _RightRelations;
        private IDictionary<string, string> _DialogAttributes;
        private string _CreateNewVersion;
        private string _CreatedNewRevision;
        
        public ObjectInputData(XmlElement ObjectTag)
        {
            ArasUtil Util = new ArasUtil();
            // Null is rejected here, before any XPath runs on the element.
            Util.CheckForNull(ObjectTag);

            XmlUtil MyXmlUtil = new XmlUtil();
            _Obid = MyXmlUtil.GetNodeValueByXPath(ObjectTag, "a[@name=\"OBID\"]");
            _Class = MyXmlUtil.GetNodeValueByXPath(ObjectTag, "a[@name=\"Class\"]");

            XmlNode DeltaNode = ObjectTag.SelectSingleNode("d");
            if (DeltaNode != null)
            {
                _DialogAttributes = MyXmlUtil.GetDialogNodeValues(DeltaNode);
            }
            else
            {
                _DialogAttributes = new Dictionary<string, string>();
            }

            XmlNode RightRelationsNode = ObjectTag.SelectSingleNode("rightRelations");
            if (RightRelationsNode != null)
            {
                _RightRelations = GetRightRelations(RightRelationsNode);
            }
            else
            {
                _RightRelations = new List<RelationInputData>();
            }

            _CreateNewVersion = ObjectTag.GetAttribute(ATTR_CREATE_NEW_VERSION);
            _CreatedNewRevision = ObjectTag.GetAttribute(ATTR_CREATED_NEW_REVISION);
        }
        /// <summary>
        /// Builds one RelationInputData per direct "r" child, in document order; an empty
        /// "rightRelations" element yields an empty list.
        /// </summary>
        private List<RelationInputData> GetRightRelations(XmlNode RightRelationsNode)
        {
            List<RelationInputData> ResultList = new List<RelationInputData>();

            XmlNodeList RelationNodes = RightRelationsNode.SelectNodes("r");
            foreach (XmlNode RelNode in RelationNodes)
            {
                if (!(RelNode is XmlElement))
                {
                    throw new ArgumentException("Cannot load right relations: Node + '" + RightRelationsNode.OuterXml + "' is not an XmlElement");
                }

                RelationInputData NewRelation = new RelationInputData((XmlElement)RelNode);
                ResultList.Add(NewRelation);
            }

            return ResultList;
        }

        public string Obid
        {
            get
            {
                return _Obid;
            }
        }
        public string Class
        {
            get
            {
                return _Class;
            }
        }
        public IDictionary<string, string> DialogAttributes
        {
            get
            {
                return _DialogAttributes;
            }
        }
        public ICollection<RelationInputData> RightRelations
        {
            get
            {
                return _RightRelations;
            }
        }
        /// <summary>
        /// An absent or empty attribute means true; otherwise Boolean.Parse accepts only "true" or
        /// "false" (any case), so a value such as "yes" or "1" throws FormatException when this
        /// property is read, not in the constructor.
        /// </summary>
        public bool CreateNewVersion
        {
            get
            {
                if (string.IsNullOrEmpty(_CreateNewVersion))
                {
                    return true;
                }
                return Boolean.Parse(_CreateNewVersion);
            }
        }
        public string CreatedNewRevision
        {
            get
            {
                return _CreatedNewRevision;
            }
        }
        /// <summary>
        /// True for any non-empty attribute value; the value itself is not inspected, so even
        /// "false" counts as created.
        /// </summary>
        public bool IsNewRevisionCreated()
        {
            return !string.IsNullOrEmpty(_CreatedNewRevision);
        }

        /// <summary>
        /// Returns the first relation whose RightId equals ChildId by ordinal string comparison, or
        /// null when none matches.
        /// </summary>
        public RelationInputData GetRightRelationByChildId(string ChildId)
        {
            return _RightRelations.FirstOrDefault(Rel => Rel.RightId == ChildId);
        }
    }
}
