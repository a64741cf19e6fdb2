/*
 * Handles a request to create a relationship between two existing items. The relation element
 * under the request is parsed, both ends are loaded by main class and ID, and the dialog
 * attributes become the properties of the new relationship. Before creating it, the code refuses
 * duplicate BOM relations in multi-quantity mode, unlocks and relocks the left object when new
 * versions are forced, and fills in a document structure instance name. The relationship is
 * created through the left PdmObject, and a BOM relation then gets one BOM instance below it. The
 * response receives the new relation, followed by the left object with its generation change info.
 */
namespace PwbServerAddin.PdmActions
{
    using Aras.IOM;
    using PwbArasCommon;
    using PwbServerAddin.Base;
    using System;
    using System.Collections.Generic;
    using System.Xml;

    /// <summary>Class CreateRelation</summary>
    internal class CreateRelation : PdmAction
    {
        /// <summary>Initializes a new instance of the <see cref="CreateRelation" /> class.</summary>
        /// <param name="InnovatorObj">The innovator object.</param>
        /// <param name="RequestFunctionElement">The request function element.</param>
        /// <param name="PdmSessionInfoObj">The PDM session info object.</param>
        /// <param name="ResponseFunctionXmlElement">The response function XML element.</param>
        /// <param name="Log">Temporary File StreamWriter</param>
        public CreateRelation(
            Innovator InnovatorObj,
            XmlElement RequestFunctionElement,
            PdmSessionInfo PdmSessionInfoObj,
            ref XmlElement ResponseFunctionXmlElement,
            ref TempFileWriter Log)
            : base(
                InnovatorObj,
                RequestFunctionElement,
                PdmSessionInfoObj,
                ref ResponseFunctionXmlElement,
                ref Log)
        {
        }

        /// <summary>Performs the action.</summary>
        /// <returns></returns>
        /// <exception cref="System.ArgumentException">relation node is not an XmlElement</exception>
        public override XmlDocument PerformAction()
        {
            _Log.WriteLine("CreateRelation.PerformAction");

            #region get main relation object
            // The first "o" child is the relation; a missing node or a node that is not an element
            // is rejected before parsing.
            XmlNode RelationDataNode = _RequestFunctionElement.SelectSingleNode(
                "o"); //relation
            if (RelationDataNode is XmlElement == false)
            {
                throw new ArgumentException(
                    "Cannot load left object: Node + '" + (RelationDataNode == null ? "" : RelationDataNode.OuterXml) + "' is not an XmlElement");
            }
            RelationInputData RelationData = new RelationInputData(
                (XmlElement)RelationDataNode);
            #endregion "get main relation object"

            #region get PdmObjects of relation
            // Only the main class is used to look up items and as the relationship type; the
            // sub-class of the relation class is sent later as "classification".
            string LeftMainClass = _PdmNodeUtilObj.GetPdmMainClass(
                RelationData.LeftClass);
            string RightMainClass = _PdmNodeUtilObj.GetPdmMainClass(
                RelationData.RightClass);
            string RelationType = _PdmNodeUtilObj.GetPdmMainClass(
                RelationData.Class);

            // This is the same dictionary as RelationData.DialogAttributes. The instance names and
            // classification added below go into it, and the BOM instance reuses it.
            IDictionary<string, string> Attributes = RelationData.DialogAttributes;

            // Both ends must exist; each check gets a message naming the missing type.
            Item LeftItem = _Innovator.getItemById(
                LeftMainClass,
                RelationData.LeftId);
            _ArasUtilObj.CheckItem(
                LeftItem,
                "Object of type " + LeftMainClass +
                " does not exist.");
            Item RightItem = _Innovator.getItemById(
                RightMainClass,
                RelationData.RightId);
            _ArasUtilObj.CheckItem(
                RightItem,
                "Object of type " + RightMainClass +
                " does not exist.");

            // Only the left end is wrapped as a PdmObject, because creating, locking and
            // versioning all run on it.
            PdmObject LeftPdmObj = new PdmObject(
                _Innovator,
                _PdmSessionInfoObj,
                ref LeftItem,
                ref _ResponseXmlDoc,
                ref _Log);
            #endregion end get PdmObjects of relation

            #region handle BOM multi quantities
            // In multi-quantity mode no BOM relationship may yet exist between the same two items.
            // An existing one, or an error from the lookup, ends the action with a user message,
            // and nothing is created.
            if (GetSessionInfo().IsMultiQuantityRelationAllowed() &&
                RelationType == GetSessionInfo().GetArasBomRelationType())
            {
                Item Relationship = _ArasUtilObj.GetRelations(
                    _Innovator,
                    LeftItem,
                    RightItem,
                    RelationType);

                if (null != Relationship)
                {
                    if (Relationship.isError())
                    {
                        AddErrorMessageToUser(Relationship);
                        return _ResponseXmlDoc;
                    }
                    else
                    {
                        AddMessageToUser(
                            "Relation already exists",
                            MessageType.Error);
                        return _ResponseXmlDoc;
                    }
                }
            }
            #endregion handle BOM multi quantities

            #region handle versioning automatically.
            // Applies only when the session forces new versions and the left type is versionable;
            // the left object is unlocked first and locked again before the relationship is added.
            if (_PdmSessionInfoObj.IsCreateNewVersionForced() &&
                LeftPdmObj.IsVersioningEnabled())
            {
                LeftPdmObj.Unlock();
                LeftPdmObj.Lock();
            }
            #endregion handle versioning automatically.

            #region handle docstructure instance name automatically.
            // Main classes are compared, so every sub-class of the document structure relation
            // gets an instance name.
            if (RelationType == _PdmNodeUtilObj.GetPdmMainClass(GetSessionInfo().GetDocStructRelationType()))
            {
                string InstanceNameFieldName = GetSessionInfo().GetCatiaDocStructInstanceNameAttr();
                // An instance name given in the dialog is kept as is; only a missing one is
                // generated.
                if (!Attributes.ContainsKey(InstanceNameFieldName))
                {
                    string partnumber = RightItem.getProperty(GetSessionInfo().GetCadFilePartNumberAttr());
                    Item ResultItem = null;
                    int Key = 1;
                    string FinalInstanceName = null;

                    // Tries partnumber.1, partnumber.2 and so on until no relationship of this
                    // type between the same left and right IDs has that instance name. For
                    // example, with P-100.1 and P-100.2 taken, P-100.3 is used. The loop ends only
                    // when the lookup returns null.
                    do
                    {
                        FinalInstanceName = partnumber + "." + Key;
                        ResultItem = _ArasUtilObj.GetRelations(
                            _Innovator,
                            RelationData.LeftId,
                            RelationData.RightId,
                            RelationType,
                            InstanceNameFieldName,
                            FinalInstanceName);
                        Key++;
                    } while (ResultItem != null);
                    Attributes.Add(
                            InstanceNameFieldName,
                            FinalInstanceName);
                }
            }
            #endregion handle docstructure instance name automatically.

            PdmRelation NewPdmRelationNode = null;
            try
            {
                // A non-empty sub-class of the relation class is passed as the "classification"
                // property.
                string RelationSubClass = _PdmNodeUtilObj.GetPdmSubClass(RelationData.Class);
                if (!string.IsNullOrEmpty(RelationSubClass))
                {
                    Attributes.Add("classification", RelationSubClass);
                }

                // Versioning is True for versionable left types and Ignore otherwise, the same
                // rule PdmRelation.Delete uses.
                Item NewRelationItem = LeftPdmObj.CreateRelation(
                    RightItem,
                    RelationType,
                    Attributes,
                    LeftPdmObj.IsVersioningEnabled() ? ArasUtil.Versioning.True : ArasUtil.Versioning.Ignore);
                // The new item is read again with both ends as left-to-right, so its source object
                // is the left item as the server stores it.
                NewPdmRelationNode = new PdmRelation(
                    _Innovator,
                    GetSessionInfo(),
                    NewRelationItem,
                    true,
                    ref _ResponseXmlDoc,
                    ref _Log);
            }
            catch (PwbArasCommon.PwbException ex)
            {
                // A PwbException during creation becomes a user error message in the response
                // instead of propagating.
                AddErrorMessageToUser(ex);
                return _ResponseXmlDoc;
            }
            // This is an exact type comparison, unlike the main-class comparison for document
            // structures, so only the configured BOM relation type gets an instance.
            if (RelationType == GetSessionInfo().GetArasBomRelationType())
            {
                #region handle BOM instance name automatically.
                String InstanceNameFieldName = GetSessionInfo().GetCatiaInstanceNameAttr();
                // The default BOM instance name is the right item's BOM part number attribute
                // followed by ".1".
                if (!Attributes.ContainsKey(InstanceNameFieldName))
                {
                    String partnumber = RightItem.getProperty(GetSessionInfo().GetBomPartNumberAttr());
                    Attributes.Add(InstanceNameFieldName, partnumber + ".1");
                }
                #endregion handle BOM instance name automatically.

                try
                {
                    // The BOM instance is created under the new relationship with no related item,
                    // using all the collected attributes and no versioning.
                    NewPdmRelationNode.CreateRelation(
                        null,
                        GetSessionInfo().GetArasBomInstanceType(),
                        Attributes,
                        ArasUtil.Versioning.Ignore);
                }
                catch (PwbArasCommon.PwbException ex)
                {
                    AddErrorMessageToUser(ex);
                    return _ResponseXmlDoc;
                }
            }
            // The relation is locked before its XML is built and appended.
            NewPdmRelationNode.BasicLock();
            _ResponseFunctionXmlElement.AppendChild(NewPdmRelationNode.GetXmlElement());

            PdmObject ResultLeftPdmObj = NewPdmRelationNode.GetSourcePdmObject();
            // Generation changes are reported against the left object the client sent, when one
            // was included; LeftItem is still that object as read before the relation was added.
            AddGenerationChangeInfo(
                RelationData.LeftObject,
                LeftItem,
                ref ResultLeftPdmObj);
            // The left object is appended after the relation, so the response lists the relation
            // first.
            _ResponseFunctionXmlElement.AppendChild(ResultLeftPdmObj.GetXmlElement());

            return _ResponseXmlDoc;
        }
    }
}
