/*
 * Wraps one Aras relationship item as a PDM node whose two ends are PdmObjects, and writes it into
 * the response XML as an "r" element. It is built in one of two ways: by reading the relationship
 * back from the server with its source_id and related_id items, or from two PdmObjects the caller
 * already holds. The direction flag only decides which end is reported as Left/Class1 and which as
 * Right/Class2. For BOM relations the Catia instance attributes come from the list handed to
 * SetLoadData, and for document structure relations from the relationship item's own properties;
 * both paths end in AddPwbInfoCatiaInstanceAttributes. GetLatestRelation and UpdateAttributes can
 * return a new PdmRelation in place of this one.
 */
namespace PwbServerAddin.Base
{
    using Aras.IOM;
    using PwbArasCommon;
    using System;
    using System.Collections.Generic;
    using System.Xml;

    /// <summary>Class PdmRelation</summary>
    internal class PdmRelation : PdmNode
    {
        /// <summary>
        /// True when the source_id item is the left end of the output; false swaps the ends, so
        /// related_id is written as Left and source_id as Right. UpdateAttributes copies this value
        /// into the relation it builds.
        /// </summary>
        private bool _IsLeftToRightExpand;
        /// <summary>
        /// The item on the relationship's source_id side; Delete and GetLatestRelation work through
        /// it whatever the expand direction.
        /// </summary>
        private PdmObject _SourcePdmObject;
        private PdmObject _TargetPdmObject;
        /// <summary>
        /// Set by the constructor that reads the relation from the server; for the constructor
        /// that takes ready objects, GetLatestRelation sets it.
        /// </summary>
        private bool _SourceObjectHasLatestGeneration;
        /// <summary>
        /// Latest generation of the source item as returned by GetItemGenerationInfo. It stays null
        /// until the reading constructor or GetLatestRelation fills it, and GetLatestRelation
        /// treats null as the signal to query the server.
        /// </summary>
        private Item _SourceObjectWithLatestGeneration;
        /// <summary>
        /// Instance items whose properties become the Catia matrix, name and description lists of a
        /// BOM relation. Only SetLoadData assigns it, so SetLoadData must run before the BOM
        /// PwbInfo attributes are built.
        /// </summary>
        private List<Item> _BomInstances;

        /// <summary>Initializes a new instance of the <see cref="PdmRelation" /> class.</summary>
        /// <param name="InnovatorObj">The innovator object.</param>
        /// <param name="PdmSessionInfoObj">The PDM session information object.</param>
        /// <param name="RelationItem">The relation item.</param>
        /// <param name="IsLeftToRightExpand">"source_id (true) -> related_id (false)" or "related_id (true) -> source_id (false)" ?</param>
        /// <param name="ResponseXmlDoc">The response XML document.</param>
        /// <param name="Log">Temporary File StreamWriter</param>
        /// <exception cref="System.ArgumentNullException">RelationItem</exception>
        /// <exception cref="System.ArgumentException">wrong RelationItem.Type, or RelationItem.Id</exception>
        public PdmRelation(
            Innovator InnovatorObj,
            PdmSessionInfo PdmSessionInfoObj,
            Item RelationItem,
            bool IsLeftToRightExpand,
            ref XmlDocument ResponseXmlDoc,
            ref TempFileWriter Log)
            : base(
                  InnovatorObj,
                  PdmSessionInfoObj,
                  ref RelationItem,
                  ref ResponseXmlDoc,
                  ref Log)
        {
            // The passed item is checked before its type and ID are used for the new get request
            // below.
            _ArasUtilObj.CheckItem(
                RelationItem,
                "PdmRelation.PdmRelation -> RelationItem");

            #region get relation with "source_id" and "related_id"
            // A fresh get request for the same type and ID selects every property of both ends.
            // One server round trip then returns the relationship with source_id and related_id
            // expanded into items.
            Item RelationItemWithRelation = InnovatorObj.newItem(
                RelationItem.getType(),
                "get");
            RelationItemWithRelation.setID(RelationItem.getID());
            RelationItemWithRelation.setAttribute(
                "select",
                "source_id(*), related_id(*)");

            Item RelationItemWithRelationResult = RelationItemWithRelation.apply();
            // The read result is checked on its own, because the passed item can be valid while
            // the server read fails.
            _ArasUtilObj.CheckItem(
                RelationItemWithRelationResult,
                "PdmRelation.PdmRelation -> SelectRelationResult");
            #endregion get relation with "source_id" and "related_id"

            #region get "source_id"
            Item ItemWithSourceId = RelationItemWithRelationResult.getPropertyItem(
                "source_id");

            String SourceObjectGeneration = "";
            String LatestSourceObjectGeneration = "";

            // Fills the two ref strings with the source item's own generation and the latest
            // generation of that item, and returns the latest item. For example, "3" and "5" mean
            // the relationship hangs on an older source generation.
            _SourceObjectWithLatestGeneration = _ArasUtilObj.GetItemGenerationInfo(
                _Innovator,
                ItemWithSourceId.getType(),
                ItemWithSourceId.getID(),
                ref SourceObjectGeneration,
                ref LatestSourceObjectGeneration);
            // A plain string comparison of the two generation values; when they match,
            // GetLatestRelation returns this relation unchanged.
            _SourceObjectHasLatestGeneration =
                (SourceObjectGeneration == LatestSourceObjectGeneration);
            _Log.WriteLine("PdmRelation.PdmRelation (Id:'" + RelationItem.getID() + "' -> left object:'" + SourceObjectGeneration + "' / '" + LatestSourceObjectGeneration + "'");

            // The PdmObject is built from the expanded source_id item taken out of the read
            // result, with no further request.
            PdmObject SourcePdmObject = new PdmObject(
                _Innovator,
                GetSessionInfoObj(),
                ref ItemWithSourceId,
                ref ResponseXmlDoc,
                ref Log);
            #endregion get "source_id"

            #region get "related_id"
            Item ItemWithRelatedId = RelationItemWithRelationResult.getPropertyItem(
                "related_id");
            _ArasUtilObj.CheckItem(
                ItemWithRelatedId,
                "PdmRelation.PdmRelation -> RelatedItem");

            PdmObject RelatedPdmObject = new PdmObject(
                _Innovator,
                GetSessionInfoObj(),
                ref ItemWithRelatedId,
                ref ResponseXmlDoc,
                ref Log);
            #endregion get "related_id"

            _SourcePdmObject = SourcePdmObject;
            _TargetPdmObject = RelatedPdmObject;

            _IsLeftToRightExpand = IsLeftToRightExpand;
        }

        /// <summary>Constructor used when loading BomInstance infos.</summary>
        /// <param name="InnovatorObj">The innovator object.</param>
        /// <param name="PdmSessionInfoObj">The PDM session information object.</param>
        /// <param name="SourcePdmObject">The source PDM object.</param>
        /// <param name="RelationItem">The relation item.</param>
        /// <param name="TargetPdmObject">The target PDM object.</param>
        /// <param name="IsLeftToRightExpand">"source_id (true) -> related_id (false)" or "related_id (true) -> source_id (false)" ?</param>
        /// <param name="ResponseXmlDoc">The response XML document.</param>
        /// <param name="Log">Temporary File StreamWriter</param>
        public PdmRelation(
            Innovator InnovatorObj,
            PdmSessionInfo PdmSessionInfoObj,
            PdmObject SourcePdmObject,
            Item RelationItem,
            PdmObject TargetPdmObject,
            bool IsLeftToRightExpand,
            ref XmlDocument ResponseXmlDoc,
            ref TempFileWriter Log)
            : base(
                  InnovatorObj,
                  PdmSessionInfoObj,
                  ref RelationItem,
                  ref ResponseXmlDoc,
                  ref Log)
        {
            // No server read happens here; GetLatestRelation reads the source's generations
            // when it is first called.
            _SourcePdmObject = SourcePdmObject;
            _TargetPdmObject = TargetPdmObject;

            _IsLeftToRightExpand = IsLeftToRightExpand;
        }

        /// <summary>Gets the source PDM object.</summary>
        /// <returns></returns>
        public PdmObject GetSourcePdmObject()
        {
            return _SourcePdmObject;
        }

        /// <summary>Gets the target PDM object.</summary>
        /// <returns></returns>
        public PdmObject GetTargetPdmObject()
        {
            return _TargetPdmObject;
        }

        /// <summary>Sets the load data.</summary>
        /// <param name="LoadedItem">The loaded item.</param>
        /// <param name="BomInstances">The bom instances.</param>
        /// <exception cref="System.ArgumentNullException">LoadedItem is null</exception>
        /// <exception cref="System.ArgumentException">LoadedItem is of wrong type</exception>
        public void SetLoadData(Item LoadedItem, List<Item> BomInstances)
        {
            // The item goes through the base class's SetLoadData first; the instance list and the
            // loaded flag are set after it.
            SetLoadData(LoadedItem);
            _BomInstances = BomInstances;
            _IsDataLoaded = true;
        }

        /// <summary>Determines whether this instance is standard part.</summary>
        /// <returns>
        ///     <c>true</c> if this instance is standard part; otherwise, <c>false</c>.</returns>
        public override bool IsStandardPart()
        {
            // Relations report false here whatever their type.
            return false;
        }

        /// <summary>Deletes this instance.</summary>
        /// <returns></returns>
        public override Item Delete()
        {
            // Deletion runs through the source object, which removes the relationship identified
            // by this relation's own ID and type. Versioning is True when the source type is
            // versionable and Ignore otherwise, the same rule CreateRelation uses when it creates
            // a relation.
            PdmObject SourcePdmObj = GetSourcePdmObject();
            String RelatedId = InternalItem.getID();
            String RelationshipType = InternalItem.getType();
            ArasUtil.Versioning VersioningEnabled;
            if (SourcePdmObj.IsVersioningEnabled())
                VersioningEnabled = ArasUtil.Versioning.True;
            else
                VersioningEnabled = ArasUtil.Versioning.Ignore;
            Item Result = SourcePdmObj.DeleteRelation(
                    RelatedId,
                    RelationshipType,
                    VersioningEnabled);
            return Result;
        }

        /// <summary>Initializes the XML.</summary>
        protected override void InitXml()
        {
            // "r" marks a relation in the response XML. The element is created in the shared
            // response document but is not attached to it here.
            _MainXmlTag = "r";
            _ResponseDocRootXmlElementOfNode = _ResponseXmlDoc.CreateElement(_MainXmlTag);
        }

        /// <summary>Gets the latest relation.</summary>
        /// <returns></returns>
        public PdmRelation GetLatestRelation()
        {
            // Relations made by the constructor that takes ready objects reach this point with a
            // null item. The generation data is therefore read on the first call and reused by
            // later calls once it is set.
            if (_SourceObjectWithLatestGeneration == null)
            {
                String SourceObjectGeneration = "";
                String LatestSourceObjectGeneration = "";
                _SourceObjectWithLatestGeneration = _ArasUtilObj.GetItemGenerationInfo(_Innovator, _SourcePdmObject.InternalItem.getType(),
                    _SourcePdmObject.InternalItem.getID(), ref SourceObjectGeneration, ref LatestSourceObjectGeneration);
                _SourceObjectHasLatestGeneration = (SourceObjectGeneration == LatestSourceObjectGeneration);
            }
            // When the source is already its latest generation, this relation is current and is
            // returned as is.
            if (SourceObjectHasLatestGeneration)
            {
                return this;
            }
            else
            {
                // Otherwise the latest source generation is searched for a relationship of the
                // same type that points at the same target ID. For example, with the source at
                // generation 3 of 5 and target T, the generation-5 relationship to T replaces this
                // one if it exists.
                String TargetItemId = GetTargetPdmObject().InternalItem.getID();
                ExpandUtil eu = new ExpandUtil();
                Item NextRelationItem = null;
                Item RelatedObjectItem = null;
                bool FoundRelatedObjectWithId =
                    eu.GetRelatedObjectWithId(
                        _Innovator,
                        SourceObjectWithLatestGeneration.getID(),
                        InternalItem.getType(),
                        TargetItemId,
                        ref NextRelationItem,
                        ref RelatedObjectItem);
                PdmRelation PdmRelationWithLastLeftObject = null;
                if (FoundRelatedObjectWithId)
                {
                    _Log.WriteLine("Delete.DeleteItems -> retrieved current left object");
                    // The relationship found is read again from the server by the reading
                    // constructor, always as left-to-right, so its ends and generation fields are
                    // filled afresh.
                    PdmRelationWithLastLeftObject = new PdmRelation(
                        _Innovator,
                        _PdmSessionInfo,
                        NextRelationItem,
                        true,
                        ref _ResponseXmlDoc,
                        ref _Log);
                }
                else
                {
                    // When the latest source has no matching relationship, the caller keeps
                    // working with this older relation.
                    PdmRelationWithLastLeftObject = this;
                }
                return PdmRelationWithLastLeftObject;
            }
        }

        /// <summary>
        /// Override this function in derived classes to add specific attributes
        /// </summary>
        /// <exception cref="PwbArasCommon.PwbException">PwbException</exception>
        protected override void AddSpecificAttributes()
        {
            // PdmObj1 and PdmObj2 follow the expand direction and feed the Left/Right and
            // Class1/Class2 attributes. The null checks and the first log line use the raw source
            // and target instead.
            PdmObject PdmObj1, PdmObj2;
            if (_IsLeftToRightExpand)
            {
                PdmObj1 = _SourcePdmObject;
                PdmObj2 = _TargetPdmObject;
            }
            else
            {
                PdmObj1 = _TargetPdmObject;
                PdmObj2 = _SourcePdmObject;
            }
            // Both ends need an internal item because their IDs are written below; a missing one
            // raises PwbException before any attribute is added.
            Item LeftItem = _SourcePdmObject.InternalItem;
            if (LeftItem == null)
            {
                throw new PwbArasCommon.PwbException("PdmRelation.AddSpecificAttributes -> SourceItem == null !");
            }
            Item RightItem = _TargetPdmObject.InternalItem;
            if (RightItem == null)
            {
                throw new PwbArasCommon.PwbException("PdmRelation.AddSpecificAttributes -> TargetItem == null !");
            }
            Log("PdmRelation.AddSpecificAttributes -> relation begin: from:'" + LeftItem.getID() + "' <-> '" + InternalItem.getID() + "' <-> to:'" + RightItem.getID() + "'");
            Log("PdmRelation.AddSpecificAttributes ->\t\t\t\t left:'" + PdmObj1.InternalItem.getID() + "' <-> '" + InternalItem.getID() + "' <-> right:'" + PdmObj2.InternalItem.getID() + "' relation end");
            // Example: with source S and target T, expanding right to left gives Left=T,
            // Class1=class of T, Right=S and Class2=class of S.
            AddPdmAttribute("Left", PdmObj1.InternalItem.getID());
            AddPdmAttribute("Right", PdmObj2.InternalItem.getID());
            AddPdmAttribute("Class1", PdmObj1.GetPdmClass());
            AddPdmAttribute("Class2", PdmObj2.GetPdmClass());
        }

        /// <summary>
        /// Override this function in derived classes to add specific attributes
        /// </summary>
        protected override void AddSpecificPwbInfoAttributes()
        {
            // The type is compared with the BOM relation type from the session dictionary and,
            // separately, with the Catia document structure main class. A relation of neither type
            // gets no Catia instance attributes.
            if (InternalItem.getType() == GetSessionInfoObj().GetSessionInfoDictionary()["BomPartStructRelType"])
            {
                AddBOMSpecificPwbInfoAttributes();
            }
            if (InternalItem.getType() == GetSessionInfoObj().GetCatiaDocStructMainClass())
            {
                AddDocStructPwbInfoAttributes();
            }
        }

        /// <summary>
        /// Adds the document structure attributes.
        /// </summary>
        protected void AddDocStructPwbInfoAttributes()
        {
            // A document structure relation carries one instance on the relationship item itself,
            // so each list ends with one entry and the index list holds "1".
            List<Matrix> CatiaTransformationMatrixList = new List<Matrix>();
            List<String> CatiaInstanceNameList = new List<String>();
            List<String> CatiaInstanceDescriptionList = new List<String>();
            List<String> CatiaMatrixIndexList = new List<String>();
            int Index = 0;
            String TrafoAttr = InternalItem.getProperty(
                GetSessionInfoObj().GetCatiaDocStructTrafoAttr());
            Matrix CatiaTransformationMatrix = new Matrix(4, 4);
            // A missing or blank transformation property falls back to a 4x4 identity matrix;
            // otherwise the matrix is parsed from the property string.
            if (null == TrafoAttr || TrafoAttr.Trim().Length == 0)
            {
                MatrixUtil mu = new MatrixUtil();
                CatiaTransformationMatrix = mu.GetIdentity(4);
            }
            else
            {
                CatiaTransformationMatrix.ReadFromString(TrafoAttr);
            }
            String CatiaInstanceName = InternalItem.getProperty(
                GetSessionInfoObj().GetCatiaDocStructInstanceNameAttr());
            String CatiaInstanceDescription = InternalItem.getProperty(
                GetSessionInfoObj().GetCatiaDocStructInstanceDescAttr());

            CatiaTransformationMatrixList.Add(CatiaTransformationMatrix);
            CatiaInstanceNameList.Add(CatiaInstanceName);
            CatiaInstanceDescriptionList.Add(CatiaInstanceDescription);
            Index++;
            CatiaMatrixIndexList.Add(Index.ToString());

            AddPwbInfoCatiaInstanceAttributes(
                CatiaTransformationMatrixList,
                CatiaMatrixIndexList,
                CatiaInstanceNameList,
                CatiaInstanceDescriptionList);
        }

        /// <summary>
        /// Adds the catia dependent attributes.
        /// </summary>
        protected void AddBOMSpecificPwbInfoAttributes()
        {
            // Each BOM instance adds one entry to every list at the same position. Indices count
            // from 1, so three instances give "1", "2" and "3".
            List<Matrix> CatiaTransformationMatrixList = new List<Matrix>();
            List<String> CatiaInstanceNameList = new List<String>();
            List<String> CatiaInstanceDescriptionList = new List<String>();
            List<String> CatiaMatrixIndexList = new List<String>();
            int Index = 0;
            // BomInstances comes from SetLoadData. With no instances the lists stay empty, and the
            // single-quantity branch below rejects them.
            foreach (Item BomInstance in BomInstances)
            {
                String TrafoAttr = BomInstance.getProperty(
                    GetSessionInfoObj().GetCatiaTrafoAttr());
                Matrix CatiaTransformationMatrix = new Matrix(4, 4);
                // This is the same identity fallback used for document structures when an instance
                // has no transformation.
                if (null == TrafoAttr || TrafoAttr.Trim().Length == 0)
                {
                    MatrixUtil mu = new MatrixUtil();
                    CatiaTransformationMatrix = mu.GetIdentity(4);
                }
                else
                {
                    CatiaTransformationMatrix.ReadFromString(TrafoAttr);
                }
                String CatiaInstanceName = BomInstance.getProperty(
                    GetSessionInfoObj().GetCatiaInstanceNameAttr());
                String CatiaInstanceDescription = BomInstance.getProperty(
                    GetSessionInfoObj().GetCatiaInstanceDescAttr());

                CatiaTransformationMatrixList.Add(CatiaTransformationMatrix);
                CatiaInstanceNameList.Add(CatiaInstanceName);
                CatiaInstanceDescriptionList.Add(CatiaInstanceDescription);
                Index++;
                CatiaMatrixIndexList.Add(Index.ToString());
            }
            AddPwbInfoCatiaInstanceAttributes(
                CatiaTransformationMatrixList,
                CatiaMatrixIndexList,
                CatiaInstanceNameList,
                CatiaInstanceDescriptionList);
        }

        /// <summary>
        /// Adds the PWB info catia instance attributes.
        /// </summary>
        /// <param name="CatiaTransformationMatrixList">The catia transformation matrix list.</param>
        /// <param name="CatiaMatrixIndexList">The catia matrix index list.</param>
        /// <param name="CatiaInstanceNameList">The catia instance name list.</param>
        /// <param name="CatiaInstanceDescriptionList">The catia instance description list.</param>
        private void AddPwbInfoCatiaInstanceAttributes(
            List<Matrix> CatiaTransformationMatrixList,
            List<String> CatiaMatrixIndexList,
            List<String> CatiaInstanceNameList,
            List<String> CatiaInstanceDescriptionList)
        {
            Matrix MultiQuantityCatiaTransformationMatrix = null;
            String MultiQuantityCatiaInstanceName = null;
            String MultiQuantityCatiaInstanceDescription = null;
            // When multi-quantity relations are allowed, all entries are packed into "{...}"
            // strings and written under the plural attribute names. Otherwise exactly one entry is
            // required and it is written under the singular names. Both branches end with the
            // sixteen CatiaMatrix attributes and CatiaUnit.
            if (GetSessionInfoObj().IsMultiQuantityRelationAllowed())
            {
                MultiQuantityCatiaTransformationMatrix = ToMultiQuantityString(
                    CatiaTransformationMatrixList,
                    4,
                    4);
                MultiQuantityCatiaInstanceName = ToMultiQuantityString(
                    CatiaInstanceNameList);
                MultiQuantityCatiaInstanceDescription = ToMultiQuantityString(
                    CatiaInstanceDescriptionList);

                // The same packed name string is written as both the current and the original
                // instance names.
                AddPwbInfoAttribute(
                    "CatiaInstanceNames",
                    MultiQuantityCatiaInstanceName);
                AddPwbInfoAttribute(
                    "OrigCatiaInstanceNames",
                    MultiQuantityCatiaInstanceName);
                AddPwbInfoAttribute(
                    "CatiaInstanceDescriptions",
                    MultiQuantityCatiaInstanceDescription);

                String MultiQuantityCatiaMatrixIndex = ToMultiQuantityString(CatiaMatrixIndexList);
                AddPwbInfoAttribute(
                    "CatiaMatrixIndices",
                    MultiQuantityCatiaMatrixIndex);
            }
            else
            {
                // Any count of matrices other than one throws, so zero instances fail here as well
                // as two or more. The exception text lists the instance names found.
                if ((CatiaTransformationMatrixList.Count != 1) ||
                    (CatiaInstanceNameList.Count > 1) ||
                    (CatiaInstanceDescriptionList.Count > 1))
                {
                    throw new PwbArasCommon.PwbException("Multi-quantity BOMs are not allowed, but there are more BOM instances related to a \"PartBOM\" : [" + String.Join(", ", CatiaInstanceNameList) + "]");
                }
                MultiQuantityCatiaTransformationMatrix = CatiaTransformationMatrixList[0];
                MultiQuantityCatiaInstanceName = CatiaInstanceNameList[0];
                MultiQuantityCatiaInstanceDescription = CatiaInstanceDescriptionList[0];
                AddPwbInfoAttribute(
                    "CatiaInstanceName",
                    MultiQuantityCatiaInstanceName);
                AddPwbInfoAttribute(
                    "CatiaInstanceDescription",
                    MultiQuantityCatiaInstanceDescription);
            }

            // Writes sixteen attributes, CatiaMatrix11 to CatiaMatrix44, row by row with 1-based
            // indices. In multi-quantity mode each one holds the packed values of that cell across
            // all instances.
            for (int ii = 0; ii < 4; ii++)
            {
                for (int jj = 0; jj < 4; jj++)
                {
                    AddPwbInfoAttribute(
                        "CatiaMatrix" + (ii + 1) + (jj + 1),
                        MultiQuantityCatiaTransformationMatrix[ii, jj]);
                }
            }
            // CatiaUnit is written as the constant "1.0" in both branches.
            AddPwbInfoAttribute(
                "CatiaUnit",
                "1.0");
        }

        /// <summary>
        /// Wraps each value in braces and joins them: ["A.1", "A.2"] gives "{A.1}{A.2}", and an
        /// empty list gives "".
        /// </summary>
        protected String ToMultiQuantityString(List<String> AttrList)
        {
            string MultiQuantityAttr = "";
            foreach (String SimpleCatiaString in AttrList)
            {
                MultiQuantityAttr += "{" + SimpleCatiaString + "}";
            }
            return MultiQuantityAttr.TrimEnd();
        }

        /// <summary>
        /// Builds a Rows x Cols matrix in which each cell joins the braced values of the same cell
        /// from every input matrix, in list order. For example, if cell (0,0) holds a in the first
        /// matrix and b in the second, the result cell is "{a}{b}". An input of any other size
        /// throws ArgumentException.
        /// </summary>
        protected Matrix ToMultiQuantityString(
            List<Matrix> AttrList,
            int Rows,
            int Cols)
        {
            Matrix Result = new Matrix(Rows, Cols);
            // Every cell is seeded with an empty string before the values are appended to it.
            Result.Initialize("");
            foreach (Matrix SimpleCatiaList in AttrList)
            {
                if (SimpleCatiaList.Rows != Rows || SimpleCatiaList.Cols != Cols)
                {
                    throw new ArgumentException("Operations not supported between these matrix sizes: Result = [" + Rows + "," +
                        Cols + "] Input = [" + SimpleCatiaList.Rows + "," + SimpleCatiaList.Cols + "]");
                }
                for (int ii = 0; ii < Rows; ii++)
                {
                    for (int jj = 0; jj < Cols; jj++)
                    {
                        Result[ii, jj] = Result[ii, jj] + "{" + SimpleCatiaList[ii, jj]
                            + "}";
                    }
                }
            }
            for (int ii = 0; ii < Rows; ii++)
            {
                for (int jj = 0; jj < Cols; jj++)
                {
                    Result[ii, jj].Trim();
                }
            }
            return Result;
        }

        /// <summary>
        /// Override this function in derived classes to change attributes
        /// </summary>
        /// <param name="Attributes">The Aras item attributes.</param>
        /// <exception cref="PwbArasCommon.PwbException">PwbException</exception>
        public override PdmNode UpdateAttributes(IDictionary<string, string> Attributes, out Item Result, out List<string> AttrsChanged)
        {
            _Log.WriteLine("PdmRelation.UpdateAttributes -> " + GetPdmMainClass());

            // AttrsChanged lists every key placed in the update request. It is filled before
            // apply, so it holds those keys even when the update fails.
            AttrsChanged = new List<string>();
            // only set what has changed!
            IDictionary<string, string> AttributesToSet = GetChangedAttributes(Attributes);

            // The update targets the main class with this relation's ID and carries only the
            // changed properties; when nothing has changed, the update is still applied with no
            // properties set.
            Item RequestItem = _Innovator.newItem(GetPdmMainClass(), "update");
            RequestItem.setID(InternalItem.getID());
            foreach (KeyValuePair<string, string> item in AttributesToSet)
            {
                RequestItem.setProperty(item.Key, item.Value);
                AttrsChanged.Add(item.Key);
            }
            Result = RequestItem.apply();
            // On an error the caller gets this unchanged relation back, with the error item in
            // Result.
            if (Result.isError())
            {
                return this;
            }
            else
            {
                // On success the result item is wrapped by the reading constructor, which fetches
                // the relationship again with both ends; the expand direction is kept.
                PdmRelation NewPdmNode = new PdmRelation(_Innovator, GetSessionInfoObj(), Result, this._IsLeftToRightExpand, ref this._ResponseXmlDoc, ref this._Log);
                // A different ID in the result means the update produced a new relationship item,
                // so the new node records the old ID as the one it supersedes.
                if (InternalItem.getID() != Result.getID())
                {
                    // versioned, so we need this
                    NewPdmNode.PwbSupersedes = InternalItem.getID();
                }
                // This instance's loaded data is marked as not loaded, since the server copy has
                // changed.
                this._IsDataLoaded = false;
                return NewPdmNode;

            }

        }


        /// <summary>
        /// Determines whether [is relation].
        /// </summary>
        /// <returns></returns>
        public override bool IsRelation()
        {
            // Always true for relations, while IsStandardPart always returns false for them.
            return true;
        }

        /// <summary>
        /// Gets a value indicating whether [source object has latest generation].
        /// </summary>
        /// <value><c>true</c> if [source object has latest generation]; otherwise, <c>false</c>.</value>
        public bool SourceObjectHasLatestGeneration
        {
            get
            {
                return _SourceObjectHasLatestGeneration;
            }
        }

        /// <summary>
        /// Gets the source object with latest generation.
        /// </summary>
        /// <value>The source object with latest generation.</value>
        public Item SourceObjectWithLatestGeneration
        {
            get
            {
                return _SourceObjectWithLatestGeneration;
            }
        }

        /// <summary>
        /// Gets the bom instances.
        /// </summary>
        /// <value>The bom instances.</value>
        protected List<Item> BomInstances { get { return _BomInstances; } }
    }
}
