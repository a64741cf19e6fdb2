/*
 * Applies attribute and placement changes sent from CATIA to Aras items and writes the resulting
 * objects back into the response XML. PerformAction reads each "o" element, sorts its CATIA
 * properties through PrepareAttributeUpdate into separate part and file update sets, and queues
 * objects that carry no properties for a plain refresh. UpdatePdmObjAttributes then applies the
 * file updates before the part updates and drops each updated object from the refresh queue, so
 * that object is answered from the update instead. The objects still queued are reloaded, possibly
 * at their newest generation, and reported with supersede or new-revision details. Each "r"
 * element then writes its transformation matrix either into BOM instances of a part-to-part
 * relation or into one relation attribute, depending on the session's BOM-structure setting, and
 * the request's "information" attribute steers versioning and refresh choices throughout.
 */
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;
using PwbArasCommon;
using PwbServerAddin.Base;
using static PwbServerAddin.Base.ArasUtil;

namespace PwbServerAddin.PdmActions.UpdatePdmFileData
{
    class UpdatePdmFileData : PdmAction
    {
        /// <summary>
        /// Per-object flags that PerformAction resets to false at the start of every "o" element,
        /// so no value carries over from one object to the next.
        /// </summary>
        protected bool _IsFileChanged;
        protected bool _IsPartChanged;

        /// <summary>
        /// Passes every argument to the PdmAction base unchanged; the request element, response
        /// element, session info and log are reached through the base class fields afterwards.
        /// </summary>
        public UpdatePdmFileData(Innovator InnovatorObj,
                                 XmlElement RequestFunctionElement,
                                 PdmSessionInfo PdmSessionInfoObj,
                                 ref XmlElement ResponseFunctionXmlElement,
                                 ref TempFileWriter Log)
            : base(InnovatorObj,
                   RequestFunctionElement,
                   PdmSessionInfoObj,
                   ref ResponseFunctionXmlElement,
                   ref Log)
        {
        }

        public override XmlDocument PerformAction()
        {
            _Log.WriteLine("UpdatePdmFileData.PerformAction");

            // Every "o" child describes one CATIA object by class and OBID; elements other than
            // "o" are handled later as relations ("r").
            List<XmlElement> xmlObjects = _XmlUtilObj.GetChildXmlElements(_RequestFunctionElement, "o");

            // Updates are grouped per target object so that several attributes for the same item
            // are written in one call; the refresh set is keyed by OBID so an object listed twice
            // is reloaded only once.
            IDictionary<string, ObjToBeUpdated> partObjsToBeUpdated = new Dictionary<string, ObjToBeUpdated>();
            IDictionary<string, ObjToBeUpdated> fileObjsToBeUpdated = new Dictionary<string, ObjToBeUpdated>();
            IDictionary<string, ObjToBeRefreshed> objsToBeRefreshed = new Dictionary<string, ObjToBeRefreshed>();

            foreach (XmlElement xmlObject in xmlObjects)
            {
                _IsFileChanged = false;
                _IsPartChanged = false;

                ObjectInputData obj = new ObjectInputData(xmlObject);

                string pdmClass = obj.Class;
                // The CATIA class can be a subclass name; the item is looked up under the main PDM
                // class derived from it, while the original class is kept for the refresh
                // decision.
                string pdmType = _PdmNodeUtilObj.GetPdmMainClass(pdmClass);
                string pdmObid = obj.Obid;

                _ArasUtilObj.CheckForNull(pdmObid);

                Item PdmObjItem = _Innovator.getItemById(pdmType, pdmObid);
                // Stops processing with the given message when the OBID does not resolve to an
                // existing item of that type.
                _ArasUtilObj.CheckItem(PdmObjItem, "Object of type " + pdmType + " does not exist.");

                _Log.WriteLine("UpdatePdmFileData.PerformAction -> (" + pdmType + "/" + pdmObid + "/" + pdmClass + ") CreateNewVersion:" + obj.CreateNewVersion);
                // Collects the "a" elements under "catiaProperties"; an object with none of them
                // goes to the refresh set in the else branch instead of the update sets.
                List<XmlElement> xmlAttributes = _XmlUtilObj.GetChildXmlElements(xmlObject, new List<string> { "catiaProperties", "a" });

                if (xmlAttributes != null && xmlAttributes.Count > 0)
                {
                    IDictionary<string, string> catiaAttributes = new Dictionary<string, string>();

                    foreach (XmlElement xmlAttribute in xmlAttributes)
                    {
                        string attrName = xmlAttribute.GetAttribute("name");
                        string attrValue = xmlAttribute.InnerText;

                        // Dictionary.Add throws ArgumentException if the same property name
                        // appears twice for one object, which aborts the whole request.
                        catiaAttributes.Add(attrName, attrValue);
                    }

                    foreach (string catiaAttrName in catiaAttributes.Keys)
                    {
                        string catiaAttrValue = catiaAttributes[catiaAttrName];

                        _Log.WriteLine("UpdatePdmFileData.PerformAction -> attribute \"" + catiaAttrName + "\" / '" + catiaAttrValue + "'.");

                        if (catiaAttrValue != null)
                        {
                            // Only these four standard properties and the user-defined properties
                            // below are forwarded; any other property name, including
                            // "CatiaUDPValues" itself, is read only as data for the user-defined
                            // branch.
                            if (catiaAttrName == "CatiaNomenclature" ||
                                catiaAttrName == "CatiaDescriptionReference" ||
                                catiaAttrName == "CatiaRevision" ||
                                catiaAttrName == "CatiaDefinition")
                            {
                                PrepareAttributeUpdate(PdmObjItem, catiaAttrName, catiaAttrValue,
                                                        ref partObjsToBeUpdated,
                                                        ref fileObjsToBeUpdated, obj);
                            }

                            if (catiaAttrName == "CatiaUDPNames")
                            {
                                string attrNameString = catiaAttrValue;
                                // The values string is looked up by key, so a request that sends
                                // "CatiaUDPNames" without "CatiaUDPValues" raises
                                // KeyNotFoundException here.
                                string attrValueString = catiaAttributes["CatiaUDPValues"];

                                attrNameString = attrNameString.TrimStart(new char[] { '{' });
                                attrNameString = attrNameString.TrimEnd(new char[] { '}' });
                                // Braces are stripped from both ends and each inner "}{" boundary
                                // becomes a NUL separator; for example "{Mass}{Material}" becomes
                                // "Mass\0Material" and splits into two names. An empty "{}" yields
                                // one empty entry, not zero.
                                attrNameString = attrNameString.Replace("}{", "\0");

                                attrValueString = attrValueString.TrimStart(new char[] { '{' });
                                attrValueString = attrValueString.TrimEnd(new char[] { '}' });
                                attrValueString = attrValueString.Replace("}{", "\0");

                                string[] catiaUdpAttrNames = attrNameString.Split(new char[] { '\0' });
                                string[] catiaUdpAttrValues = attrValueString.Split(new char[] { '\0' });

                                // Names and values are paired by position, so their counts must
                                // match; "{A}{B}" against "{1}" gives 2 versus 1 and throws.
                                if (catiaUdpAttrNames.Length != catiaUdpAttrValues.Length)
                                {
                                    throw new PwbException("UpdatePdmFileData.PerformAction -> array lengths not equal:'" + catiaUdpAttrNames.Length + "'/'" + catiaUdpAttrValues.Length + "' !");
                                }

                                for (int i = 0; i < catiaUdpAttrNames.Length; i++)
                                {
                                    string udpAttrName = catiaUdpAttrNames[i];
                                    string udpAttrValue = catiaUdpAttrValues[i];

                                    _Log.WriteLine("UpdatePdmFileData.PerformAction -> user-defined attribute[" + i + "]: '" + udpAttrName + "' / '" + udpAttrValue + "'");

                                    // Each user-defined pair goes through the same mapping and
                                    // routing as the standard properties, so the session
                                    // configuration decides whether it reaches the part, the file
                                    // or nothing.
                                    PrepareAttributeUpdate(PdmObjItem, udpAttrName, udpAttrValue,
                                                        ref partObjsToBeUpdated,
                                                        ref fileObjsToBeUpdated,
                                                        obj);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Only objects without CATIA properties are queued here; objects with
                    // properties may still be queued by a later duplicate "o" element but are
                    // removed again once their update runs.
                    if (!objsToBeRefreshed.ContainsKey(pdmObid))
                    {
                        objsToBeRefreshed
                        .Add(
                            pdmObid,
                            new ObjToBeRefreshed(PdmObjItem, pdmType, pdmClass, obj.CreateNewVersion));
                    }
                }
            }

            // Files are updated before parts, and each call writes its results directly into the
            // response element and removes its keys from the refresh set.
            UpdatePdmObjAttributes(fileObjsToBeUpdated, ref objsToBeRefreshed, ref _ResponseXmlDoc);
            UpdatePdmObjAttributes(partObjsToBeUpdated, ref objsToBeRefreshed, ref _ResponseXmlDoc);

            foreach (string xmlObid in objsToBeRefreshed.Keys)
            {
                ObjToBeRefreshed objToBeRefreshed = objsToBeRefreshed[xmlObid];
                string classFromCatia = objToBeRefreshed.ClassFromCatia;
                Item itemToBeRefreshed = objToBeRefreshed.ItemToBeRefreshed;
                string oldItemId = itemToBeRefreshed.getID();
                // Decides whether the reply should show the newest generation of the item instead
                // of the one originally loaded; see ReturnNewestGenerationOfItem for the
                // conditions.
                bool returnNewestGenerationOfItem = ReturnNewestGenerationOfItem(classFromCatia);

                Item refreshedItem = null;

                if (returnNewestGenerationOfItem)
                {
                    refreshedItem = _ArasUtilObj.GetNewestGenerationOfItem(_Innovator, itemToBeRefreshed);
                }
                else
                {
                    refreshedItem = itemToBeRefreshed;
                }

                // If no newest generation can be found, the item loaded at the start is reported
                // unchanged rather than failing the request.
                if (refreshedItem == null)
                {
                    _Log.WriteLine("UpdatePdmFileData.PerformAction -> CurrentItem == null");
                    refreshedItem = itemToBeRefreshed;
                }

                PdmObject resultPdmObject = new PdmObject(_Innovator, GetSessionInfo(), ref refreshedItem, ref _ResponseXmlDoc, ref _Log);
                resultPdmObject.CreateNewVersion = objToBeRefreshed.CreateNewVersion;

                // A different ID means a newer generation was found. If its major revision also
                // differs and this is the post-upload call, the reply keeps the old item and only
                // names the new revision; otherwise the newer generation is reported as
                // superseding the old ID.
                if (refreshedItem.getID() != oldItemId)
                {
                    //eine neue Revision wurde angelegt
                    if (resultPdmObject.InternalItem.getProperty("major_rev") != itemToBeRefreshed.getProperty("major_rev")
                        && IsLastUpdate())
                    {
                        _Log.WriteLine("UpdatePdmFileData.PerformAction -> '" + refreshedItem.getID() + "' != '" + oldItemId + "' -> not superseding (different revisions)");

                        // Rebuilds the response object from the originally loaded item so the
                        // client keeps working on the revision it has open, with versioning
                        // switched off and the new revision's ID attached.
                        resultPdmObject = new PdmObject(_Innovator, GetSessionInfo(), ref itemToBeRefreshed, ref _ResponseXmlDoc, ref _Log);
                        resultPdmObject.CreatedNewRevision = refreshedItem.getID();
                        resultPdmObject.CreateNewVersion = false;

                        string displayName = _ArasUtilObj.GetDisplayName(refreshedItem, GetSessionInfo().GetCatiaFileType());
                        AddMessageToUser("A new revision of the item \"" + displayName + "\" exists. In case it is an update action please re-expand/re-load the current structure.");

                        // Only CATIA file items have their CAD-part relations carried over, so the
                        // client can match relations of the new revision to those it already
                        // knows.
                        if (refreshedItem.getType() == _PdmSessionInfoObj.GetCatiaFileType())
                        {
                            SupersedRelations(refreshedItem, itemToBeRefreshed);
                        }
                    }
                    else
                    {
                        _Log.WriteLine("UpdatePdmFileData.PerformAction -> '" + refreshedItem.getID() + "' != '" + oldItemId + "' -> superseding");
                        resultPdmObject.PwbSupersedes = oldItemId;
                    }
                }

                // The standard-part note is added only during an update before or after file
                // upload, not for other calls.
                if (resultPdmObject.IsStandardPart() && IsCalledDuringUpdate())
                {
                    AddMessageToUser("Updated a standard part file. Please copy the updated file to your standard part location.");
                }

                _ResponseFunctionXmlElement.AppendChild(resultPdmObject.GetXmlElement());
            }

            // In BOM mode each "r" element carries one matrix value per instance, packed as brace
            // lists, and the matrices are written into BOM instance items; otherwise each "r"
            // element carries a single matrix for the relation itself.
            if (GetSessionInfo().UseBomPartStructure())
            {
                List<XmlElement> childXmlElements = _XmlUtilObj.GetChildXmlElements(_RequestFunctionElement, "r");

                foreach (XmlElement reqElement in childXmlElements)
                {
                    string Class = _XmlUtilObj.GetNodeValueByXPath(reqElement, "a[@name=\"Class\"]");
                    Class = _PdmNodeUtilObj.GetPdmMainClass(Class);
                    string Obid = _XmlUtilObj.GetNodeValueByXPath(reqElement, "a[@name=\"OBID\"]");
                    Item PdmObj = _Innovator.getItemById(Class, Obid);

                    _ArasUtilObj.CheckItem(PdmObj, "Object of type " + Class + " does not exist.");

                    // Each matrix cell arrives as a list with one entry per instance; for two
                    // instances CatiaMatrix11 might read "{1}{0.5}", giving the array ["1",
                    // "0.5"].
                    string[] m11List =
                        StringToList(_XmlUtilObj.GetNodeValueByXPath(reqElement,
                                                                    "catiaMatrix/a[@name=\"CatiaMatrix11\"]"));
                    string[] m12List =
                        StringToList(_XmlUtilObj.GetNodeValueByXPath(reqElement,
                                                                    "catiaMatrix/a[@name=\"CatiaMatrix12\"]"));
                    string[] m13List =
                        StringToList(_XmlUtilObj.GetNodeValueByXPath(reqElement,
                                                                    "catiaMatrix/a[@name=\"CatiaMatrix13\"]"));
                    string[] m14List =
                        StringToList(_XmlUtilObj.GetNodeValueByXPath(reqElement,
                                                                    "catiaMatrix/a[@name=\"CatiaMatrix14\"]"));

                    string[] m21List =
                        StringToList(_XmlUtilObj.GetNodeValueByXPath(reqElement,
                                                                    "catiaMatrix/a[@name=\"CatiaMatrix21\"]"));
                    string[] m22List =
                        StringToList(_XmlUtilObj.GetNodeValueByXPath(reqElement,
                                                                    "catiaMatrix/a[@name=\"CatiaMatrix22\"]"));
                    string[] m23List =
                        StringToList(_XmlUtilObj.GetNodeValueByXPath(reqElement,
                                                                    "catiaMatrix/a[@name=\"CatiaMatrix23\"]"));
                    string[] m24List =
                        StringToList(_XmlUtilObj.GetNodeValueByXPath(reqElement,
                                                                    "catiaMatrix/a[@name=\"CatiaMatrix24\"]"));

                    string[] m31List =
                        StringToList(_XmlUtilObj.GetNodeValueByXPath(reqElement,
                                                                    "catiaMatrix/a[@name=\"CatiaMatrix31\"]"));
                    string[] m32List =
                        StringToList(_XmlUtilObj.GetNodeValueByXPath(reqElement,
                                                                    "catiaMatrix/a[@name=\"CatiaMatrix32\"]"));
                    string[] m33List =
                        StringToList(_XmlUtilObj.GetNodeValueByXPath(reqElement,
                                                                    "catiaMatrix/a[@name=\"CatiaMatrix33\"]"));
                    string[] m34List =
                        StringToList(_XmlUtilObj.GetNodeValueByXPath(reqElement,
                                                                    "catiaMatrix/a[@name=\"CatiaMatrix34\"]"));

                    string[] m41List =
                        StringToList(_XmlUtilObj.GetNodeValueByXPath(reqElement,
                                                                    "catiaMatrix/a[@name=\"CatiaMatrix41\"]"));
                    string[] m42List =
                        StringToList(_XmlUtilObj.GetNodeValueByXPath(reqElement,
                                                                    "catiaMatrix/a[@name=\"CatiaMatrix42\"]"));
                    string[] m43List =
                        StringToList(_XmlUtilObj.GetNodeValueByXPath(reqElement,
                                                                    "catiaMatrix/a[@name=\"CatiaMatrix43\"]"));
                    string[] m44List =
                        StringToList(_XmlUtilObj.GetNodeValueByXPath(reqElement,
                                                                    "catiaMatrix/a[@name=\"CatiaMatrix44\"]"));

                    string instanceNamesString =
                        _XmlUtilObj.GetNodeValueByXPath(reqElement,
                                                                    "catiaProperties/a[@name=\"CatiaInstanceNames\"]");

                    string[] instanceNames = StringToList(instanceNamesString);

                    _Log.WriteLine("UpdatePdmFileData.PerformAction -> CatiaInstanceNamesString:'" + instanceNamesString + "', InstanceNames.Length:'" + instanceNames.Length + "'");

                    // All sixteen cell lists and the instance-name list must have the same length,
                    // because entry i of each list belongs to instance i; any mismatch throws and
                    // lists every length in the message.
                    if (m11List.Length != m12List.Length || m12List.Length != m13List.Length ||
                        m13List.Length != m14List.Length || m14List.Length != m21List.Length ||
                        m21List.Length != m22List.Length || m22List.Length != m23List.Length ||
                        m23List.Length != m24List.Length || m24List.Length != m31List.Length ||
                        m31List.Length != m32List.Length || m32List.Length != m33List.Length ||
                        m33List.Length != m34List.Length || m34List.Length != m41List.Length ||
                        m41List.Length != m42List.Length || m42List.Length != m43List.Length ||
                        m43List.Length != m44List.Length || m44List.Length != instanceNames.Length)
                    {
                        string message =
                            m11List.Length + " " +
                            m12List.Length + " " +
                            m13List.Length + " " +
                            m14List.Length + " " +
                            m21List.Length + " " +
                            m22List.Length + " " +
                            m23List.Length + " " +
                            m24List.Length + " " +
                            m31List.Length + " " +
                            m32List.Length + " " +
                            m33List.Length + " " +
                            m34List.Length + " " +
                            m41List.Length + " " +
                            m42List.Length + " " +
                            m43List.Length + " " +
                            m44List.Length + " " +
                            instanceNames.Length;

                        throw new PwbException("UpdatePdmFileData.PerformAction -> lengths of multi-quantity relation instance informations not correct (" + Class + " / " + Obid + ") : (" + message + ") !");
                    }

                    PdmRelation tempPartToPartRel = new PdmRelation(_Innovator, _PdmSessionInfoObj, PdmObj, true, ref _ResponseXmlDoc, ref _Log);
                    // The updates are applied to the latest relation, not necessarily to the one
                    // the OBID names, and that latest relation is what the reply returns.
                    PdmRelation bomPartToPartRel = tempPartToPartRel.GetLatestRelation();

                    for (int i = 0; i < instanceNames.Length; i++)
                    {
                        string instanceName = instanceNames[i];
                        string trafoMatrix = "";
                        // Cells are joined row by row from 11 to 44, separated by single spaces
                        // with none after the last; cells 1, 0, 0, 10 in the first row start the
                        // string as "1 0 0 10 ".
                        trafoMatrix = trafoMatrix + m11List[i] + " ";
                        trafoMatrix = trafoMatrix + m12List[i] + " ";
                        trafoMatrix = trafoMatrix + m13List[i] + " ";
                        trafoMatrix = trafoMatrix + m14List[i] + " ";

                        trafoMatrix = trafoMatrix + m21List[i] + " ";
                        trafoMatrix = trafoMatrix + m22List[i] + " ";
                        trafoMatrix = trafoMatrix + m23List[i] + " ";
                        trafoMatrix = trafoMatrix + m24List[i] + " ";

                        trafoMatrix = trafoMatrix + m31List[i] + " ";
                        trafoMatrix = trafoMatrix + m32List[i] + " ";
                        trafoMatrix = trafoMatrix + m33List[i] + " ";
                        trafoMatrix = trafoMatrix + m34List[i] + " ";

                        trafoMatrix = trafoMatrix + m41List[i] + " ";
                        trafoMatrix = trafoMatrix + m42List[i] + " ";
                        trafoMatrix = trafoMatrix + m43List[i] + " ";
                        trafoMatrix = trafoMatrix + m44List[i];

                        UpdateBomInstanceInPartToPartRel(instanceName, trafoMatrix, ref bomPartToPartRel);

                        Item tempPartToPartRelItem = bomPartToPartRel.InternalItem;

                        // A lock status of 0 means the relation is not locked; it is locked after
                        // the instance update so the client holds it afterwards, and a failed lock
                        // is only logged.
                        if (tempPartToPartRelItem.getLockStatus() == 0)
                        {
                            _Log.WriteLine("UpdatePdmFileData.PerformAction -> relation is not locked, locking it");
                            Item lockResult = tempPartToPartRelItem.lockItem();

                            if (lockResult == null || lockResult.isError())
                            {
                                _Log.WriteLine("UpdatePdmFileData.PerformAction -> error at locking relation");
                            }
                        }
                    }

                    // Runs once per "r" element, so messages collected so far, including
                    // per-instance update notices, are written into the response before the
                    // relation itself is appended.
                    AddUserMessagesToResponseXml();
                    _ResponseFunctionXmlElement.AppendChild(bomPartToPartRel.GetXmlElement());
                }
            }
            else
            {
                List<XmlElement> childXmlElements = _XmlUtilObj.GetChildXmlElements(_RequestFunctionElement, "r");

                foreach (XmlElement reqElement in childXmlElements)
                {
                    string Class = _XmlUtilObj.GetNodeValueByXPath(reqElement, "a[@name=\"Class\"]");
                    Class = _PdmNodeUtilObj.GetPdmMainClass(Class);
                    string Obid = _XmlUtilObj.GetNodeValueByXPath(reqElement, "a[@name=\"OBID\"]");
                    Item PdmObj = _Innovator.getItemById(Class, Obid);

                    _ArasUtilObj.CheckItem(PdmObj, "Object of type " + Class + " does not exist.");

                    string c11;
                    string c12;
                    string c13;
                    string c14;

                    string c21;
                    string c22;
                    string c23;
                    string c24;

                    string c31;
                    string c32;
                    string c33;
                    string c34;

                    string c41;
                    string c42;
                    string c43;
                    string c44;

                    // Here each cell holds a single value for the whole relation, so no length
                    // check is needed and the sixteen values are joined directly.
                    c11 = _XmlUtilObj.GetNodeValueByXPath(reqElement, "catiaMatrix/a[@name=\"CatiaMatrix11\"]");
                    c12 = _XmlUtilObj.GetNodeValueByXPath(reqElement, "catiaMatrix/a[@name=\"CatiaMatrix12\"]");
                    c13 = _XmlUtilObj.GetNodeValueByXPath(reqElement, "catiaMatrix/a[@name=\"CatiaMatrix13\"]");
                    c14 = _XmlUtilObj.GetNodeValueByXPath(reqElement, "catiaMatrix/a[@name=\"CatiaMatrix14\"]");

                    c21 = _XmlUtilObj.GetNodeValueByXPath(reqElement, "catiaMatrix/a[@name=\"CatiaMatrix21\"]");
                    c22 = _XmlUtilObj.GetNodeValueByXPath(reqElement, "catiaMatrix/a[@name=\"CatiaMatrix22\"]");
                    c23 = _XmlUtilObj.GetNodeValueByXPath(reqElement, "catiaMatrix/a[@name=\"CatiaMatrix23\"]");
                    c24 = _XmlUtilObj.GetNodeValueByXPath(reqElement, "catiaMatrix/a[@name=\"CatiaMatrix24\"]");

                    c31 = _XmlUtilObj.GetNodeValueByXPath(reqElement, "catiaMatrix/a[@name=\"CatiaMatrix31\"]");
                    c32 = _XmlUtilObj.GetNodeValueByXPath(reqElement, "catiaMatrix/a[@name=\"CatiaMatrix32\"]");
                    c33 = _XmlUtilObj.GetNodeValueByXPath(reqElement, "catiaMatrix/a[@name=\"CatiaMatrix33\"]");
                    c34 = _XmlUtilObj.GetNodeValueByXPath(reqElement, "catiaMatrix/a[@name=\"CatiaMatrix34\"]");

                    c41 = _XmlUtilObj.GetNodeValueByXPath(reqElement, "catiaMatrix/a[@name=\"CatiaMatrix41\"]");
                    c42 = _XmlUtilObj.GetNodeValueByXPath(reqElement, "catiaMatrix/a[@name=\"CatiaMatrix42\"]");
                    c43 = _XmlUtilObj.GetNodeValueByXPath(reqElement, "catiaMatrix/a[@name=\"CatiaMatrix43\"]");
                    c44 = _XmlUtilObj.GetNodeValueByXPath(reqElement, "catiaMatrix/a[@name=\"CatiaMatrix44\"]");

                    string trafoMatrix;
                    trafoMatrix = "";
                    // Same row-by-row layout as the BOM branch: sixteen values from 11 to 44
                    // separated by single spaces.
                    trafoMatrix = trafoMatrix + c11 + " ";
                    trafoMatrix = trafoMatrix + c12 + " ";
                    trafoMatrix = trafoMatrix + c13 + " ";
                    trafoMatrix = trafoMatrix + c14 + " ";

                    trafoMatrix = trafoMatrix + c21 + " ";
                    trafoMatrix = trafoMatrix + c22 + " ";
                    trafoMatrix = trafoMatrix + c23 + " ";
                    trafoMatrix = trafoMatrix + c24 + " ";

                    trafoMatrix = trafoMatrix + c31 + " ";
                    trafoMatrix = trafoMatrix + c32 + " ";
                    trafoMatrix = trafoMatrix + c33 + " ";
                    trafoMatrix = trafoMatrix + c34 + " ";

                    trafoMatrix = trafoMatrix + c41 + " ";
                    trafoMatrix = trafoMatrix + c42 + " ";
                    trafoMatrix = trafoMatrix + c43 + " ";
                    trafoMatrix = trafoMatrix + c44;

                    // The attribute that stores the matrix on the relation is named by the session
                    // configuration, not fixed in code.
                    string objTrafoAttr = GetSessionInfo().GetCatiaDocStructTrafoAttr();

                    IDictionary<string, string> trafoAttributes;
                    trafoAttributes = new Dictionary<string, string>();
                    trafoAttributes.Add(objTrafoAttr, trafoMatrix);

                    PdmRelation tempPartToPartRel = new PdmRelation(_Innovator, _PdmSessionInfoObj, PdmObj, true, ref _ResponseXmlDoc, ref _Log);
                    Item arasRelation;
                    List<string> changedAttributes;

                    // UpdateAttributes returns the updated relation as a node plus the raw Aras
                    // result; an error result becomes a user message and nothing is appended for
                    // that relation.
                    PdmNode pdmRelation = tempPartToPartRel.UpdateAttributes(trafoAttributes, out arasRelation, out changedAttributes);

                    if (arasRelation.isError())
                    {
                        AddErrorMessageToUser(arasRelation);
                    }
                    else
                    {
                        _ResponseFunctionXmlElement.AppendChild(pdmRelation.GetXmlElement());
                    }
                }
            }


            return _ResponseXmlDoc;
        }

        /// <summary>
        /// Pairs each CAD-part relation of CurrentCad with the relation of OriginalCad that has the
        /// same source_id, that is the same part, and marks the new relation as superseding the old
        /// relation's ID. The first match wins; a relation without a match is still appended, just
        /// without a supersede ID.
        /// </summary>
        private void SupersedRelations(Item CurrentCad, Item OriginalCad)
        {
            Item currentCadPartsItem = CurrentCad.apply("PE_RetrieveCADParts");
            _ArasUtilObj.CheckItem(currentCadPartsItem);
            Item originalCadPartsItem = OriginalCad.apply("PE_RetrieveCADParts");
            _ArasUtilObj.CheckItem(originalCadPartsItem);

            for (int i = 0; i < currentCadPartsItem.getItemCount(); i++)
            {
                Item currentCadPartsItemItem = currentCadPartsItem.getItemByIndex(i);
                // The items from PE_RetrieveCADParts are re-read with "get" so that properties
                // such as source_id are loaded before they are compared.
                currentCadPartsItemItem = currentCadPartsItemItem.apply("get");
                PdmRelation partRelation = new PdmRelation(_Innovator, _PdmSessionInfoObj, currentCadPartsItemItem, true, ref _ResponseXmlDoc, ref _Log);
                string sourceId = currentCadPartsItemItem.getProperty("source_id");

                for (int j = 0; j < originalCadPartsItem.getItemCount(); j++)
                {
                    Item originalCadPartsItemItem = originalCadPartsItem.getItemByIndex(j);
                    originalCadPartsItemItem = originalCadPartsItemItem.apply("get");
                    _ArasUtilObj.CheckItem(originalCadPartsItemItem);
                    string originalSourceId = originalCadPartsItemItem.getProperty("source_id");

                    if (sourceId == originalSourceId)
                    {
                        partRelation.PwbSupersedes = originalCadPartsItemItem.getID();
                        break;
                    }
                }

                _ResponseFunctionXmlElement.AppendChild(partRelation.GetXmlElement());
            }
        }

        /// <summary>
        /// Maps an item to the related item of the requested type: the item itself when types
        /// already match, a Part's CATIA file, or a CATIA file's Part. Error results are logged and
        /// any other combination returns null, which makes PrepareAttributeUpdate skip the
        /// attribute.
        /// </summary>
        public Item getReferencedItem(
            Item PdmObjItem,
            string RequestedPdmType)
        {
            if (PdmObjItem.getType() == RequestedPdmType)
            {
                return PdmObjItem;
            }

            if (PdmObjItem.getType() == "Part" && RequestedPdmType == GetSessionInfo().GetCatiaFileType())
            {
                PdmObject pdmPart = new PdmObject(_Innovator, GetSessionInfo(), ref PdmObjItem, ref _ResponseXmlDoc, ref _Log);

                Item referencedDoc = pdmPart.GetFileItemOfPart();

                // A null file from GetFileItemOfPart is not an error here and is returned as null;
                // only an error item is logged and falls through to the final null.
                if (referencedDoc != null && referencedDoc.isError())
                {
                    _Log.WriteLine(_ArasUtilObj.GetErrorMessage(referencedDoc));
                }
                else
                {
                    return referencedDoc;
                }
            }

            if (PdmObjItem.getType() == GetSessionInfo().GetCatiaFileType() && RequestedPdmType == "Part")
            {
                Item referencedPart = GetPartFromFile(_Innovator, PdmObjItem);

                if (referencedPart != null && referencedPart.isError())
                {
                    _Log.WriteLine(_ArasUtilObj.GetErrorMessage(referencedPart));
                }
                else
                {
                    return referencedPart;
                }
            }

            _Log.WriteLine("UpdatePdmFileData getReferencedItem -> Getting Referenced Item fails");
            return null;
        }

        /// <summary>
        /// Walks all CAD-part relations of the file and loads the Part each relation points to via
        /// source_id. When several exist, the last one wins; with no relations the result is null.
        /// </summary>
        private Item GetPartFromFile(Innovator InnovatorObj, Item FileItem)
        {
            Item partItem = null;

            Item partListItem = FileItem.apply("PE_RetrieveCADParts");
            _ArasUtilObj.CheckItem(partListItem);

            for (int i = 0; i < partListItem.getItemCount(); i++)
            {
                Item currentPartListItemItem = partListItem.getItemByIndex(i);

                // An error entry in the list stops the walk and returns a new error item instead
                // of throwing, so getReferencedItem can log it and return null.
                if (currentPartListItemItem.isError())
                {
                    return InnovatorObj.newError("ArasUtil getFileFromPart -> " + _ArasUtilObj.GetErrorMessage(currentPartListItemItem));
                }

                currentPartListItemItem = currentPartListItemItem.apply("get");
                partItem = InnovatorObj.getItemById("Part", currentPartListItemItem.getProperty("source_id"));

                _ArasUtilObj.CheckItem(partItem, "Object of type Part does not exist.");

                if (partItem.isError())
                {
                    return InnovatorObj.newError("ArasUtil getFileFromPart -> " + _ArasUtilObj.GetErrorMessage(partItem));
                }
            }

            return partItem;
        }

        /// <summary>
        /// Writes each collected attribute set to the latest version of its item, locks the result
        /// and appends it to the response. Removing the key from the refresh set first guarantees
        /// an object is not reported twice, once as updated and once as refreshed.
        /// </summary>
        private void UpdatePdmObjAttributes(IDictionary<string, ObjToBeUpdated> ObjsToBeUpdated,
                                            ref IDictionary<string, ObjToBeRefreshed> ObjsToBeRefreshed,
                                            ref XmlDocument ResponseXmlDoc)
        {
            foreach (string objId in ObjsToBeUpdated.Keys)
            {
                if (ObjsToBeRefreshed.ContainsKey(objId))
                {
                    ObjsToBeRefreshed.Remove(objId);
                }

                ObjToBeUpdated objToBeUpdated = ObjsToBeUpdated[objId];

                Item updateItem = objToBeUpdated.ItemToBeUpdated;
                IDictionary<string, string> attributes = objToBeUpdated.Attributes;

                PdmObject obj = new PdmObject(_Innovator, GetSessionInfo(), ref updateItem, ref ResponseXmlDoc, ref _Log);

                // by default update the current generation
                Versioning versioning = Versioning.False;

                // A new generation is created only when the object asked for one and this is not
                // the post-upload call; after upload the current generation is overwritten.
                if (objToBeUpdated.CreateNewVersion && !IsLastUpdate())
                {
                    versioning = Versioning.True;
                }

                Item resultItem;

                PdmObject pdmObject =
                    obj.GetLatest().UpdateAttributes(attributes, out resultItem, versioning);

                pdmObject.CreateNewVersion = false;
                pdmObject.Lock();

                if (resultItem.isError())
                {
                    AddErrorMessageToUser(resultItem);
                }
                else
                {
                    // If the update left the item at a different major revision than the object
                    // loaded at the start, the reply falls back to the original object with
                    // versioning off and no supersede ID, so the client stays on its revision.
                    if (pdmObject.InternalItem.getProperty("major_rev") != obj.InternalItem.getProperty("major_rev"))
                    {
                        pdmObject = obj;
                        pdmObject.CreateNewVersion = false;
                        pdmObject.PwbSupersedes = null;
                    }

                    _ResponseFunctionXmlElement.AppendChild(pdmObject.GetXmlElement());
                }
            }
        }

        /// <summary>
        /// Maps one CATIA property to a PDM attribute and queues it on the item it really belongs
        /// to, which may be the Part or the CATIA file related to the requested object. It also
        /// decides whether that target item should get a new version, which depends on whether the
        /// target has its own "o" element in the request.
        /// </summary>
        private void PrepareAttributeUpdate(Item PdmObjectItem,
                                            string CatiaAttrName,
                                            string CatiaAttrValue,
                                            ref IDictionary<string, ObjToBeUpdated> PartObjsToBeUpdated,
                                            ref IDictionary<string, ObjToBeUpdated> FileObjsToBeUpdated,
                                            ObjectInputData PdmObjInputData)
        {
            bool createNewVersion = PdmObjInputData.CreateNewVersion;
            // Session info supplies, per CATIA property, the update direction, the PDM attribute
            // name and the referenced type; UpdateObject combines them with the CATIA file type to
            // decide which PDM type is targeted.
            string direction = GetSessionInfo().GetAttrUpdateDirection(CatiaAttrName);
            string attrName = GetSessionInfo().GetMappedAttrName(CatiaAttrName);
            string referencedType = GetSessionInfo().GetReferencedType(CatiaAttrName);

            _Log.WriteLine("UpdatePdmFileData.PrepareAttributeUpdate -> to be updated: " + CatiaAttrName + " (" + CatiaAttrValue + " | Direction: " + direction + " | ReferencedType: " + referencedType + ")");

            string catiaFileType = GetSessionInfo().GetCatiaFileType();
            UpdateObject pdmAttribute = new UpdateObject(attrName, CatiaAttrValue, direction, referencedType, catiaFileType);
            Item pdmObjItem = getReferencedItem(PdmObjectItem, pdmAttribute.GetPdmType());

            if (pdmObjItem != null)
            {
                // Versioning of a different target item cannot reuse the flag of the requested
                // object: after a new revision it is off, otherwise it follows the target's own
                // "o" element or defaults to on when none exists.
                if (pdmObjItem.getID() != PdmObjectItem.getID())
                {
                    if (PdmObjInputData.IsNewRevisionCreated())
                    {
                        createNewVersion = false;
                    }
                    else
                    {
                        // Finds the "o" element whose OBID attribute equals the target item's ID,
                        // matching on the text of an "a" child.
                        XmlNode pdmObjNode = _RequestFunctionElement.SelectSingleNode("o[a/@name=\"OBID\" and a=\"" + pdmObjItem.getID() + "\"]");

                        if (pdmObjNode == null || !(pdmObjNode is XmlElement))
                        {
                            createNewVersion = true;
                        }
                        else
                        {
                            XmlElement pdmObjEle = (XmlElement)pdmObjNode;
                            string attribute = _PdmSessionInfoObj.GetSessionInfoDictionary()["CreateNewVersionPwbInfoAttribute"];
                            string attributeValue = pdmObjEle.GetAttribute(attribute);
                            // bool.Parse accepts only "true" or "false" in any case; a missing
                            // attribute reads as an empty string and throws FormatException.
                            createNewVersion = bool.Parse(attributeValue);
                        }
                    }
                }

                ObjectUpdateUtil updateUtil = new ObjectUpdateUtil();

                if (pdmAttribute.GetPdmType() == "Part")
                {
                    // Part updates create a new version only if both the request asks for it and
                    // the session has versioning enabled; file updates use the request flag alone.
                    updateUtil.UpdateObjSet(pdmObjItem, pdmAttribute.GetName(), pdmAttribute.GetValue(),
                                            ref PartObjsToBeUpdated,
                                            createNewVersion && _PdmSessionInfoObj.IsVersioningEnabled());
                }
                else
                {
                    updateUtil.UpdateObjSet(pdmObjItem, pdmAttribute.GetName(), pdmAttribute.GetValue(),
                                            ref FileObjsToBeUpdated,
                                            createNewVersion);
                }
            }
        }

        /// <summary>
        /// Finds every BOM instance of the relation whose instance-name property equals
        /// InstanceName and writes TrafoMatrix into the session's transformation attribute. All
        /// matches are updated, not just the first; when none match nothing changes and no message
        /// is added.
        /// </summary>
        private void UpdateBomInstanceInPartToPartRel(string InstanceName, string TrafoMatrix, ref PdmRelation BomPartToPartRel)
        {
            _Log.WriteLine("SynchronizeSubParts.UpdateBomInstanceInPartToPartRel -> updating instance '" + InstanceName + "' in BOM part-to-part relation with matrix '" + TrafoMatrix + "'");

            // Loads the relationships of the configured BOM instance type onto the relation item;
            // an error here throws and aborts the whole request instead of becoming a user
            // message.
            Item bomItem = BomPartToPartRel.InternalItem.fetchRelationships(GetSessionInfo().GetArasBomInstanceType());

            if (bomItem.isError())
            {
                throw new PwbException("SynchronizeSubParts.UpdateBomInstanceInPartToPartRel (" + InstanceName + ") -> " + bomItem.getErrorString());
            }

            // Selects the relationship items nested under the relation so each instance can be
            // checked by name.
            Item bomItems = bomItem.getItemsByXPath("//Item/Relationships/Item");
            int bomItemCount = bomItems.getItemCount();

            _Log.WriteLine("Count:'" + bomItemCount + "'");

            for (int i = 0; i < bomItemCount; i++)
            {
                Item currentBomInstance = bomItems.getItemByIndex(i);
                string instanceNameAttr = GetSessionInfo().GetCatiaInstanceNameAttr();
                string currentBomInstanceName = currentBomInstance.getProperty(instanceNameAttr);

                _Log.WriteLine("CurrentBomInstanceName:'" + currentBomInstanceName + "'");

                if (currentBomInstanceName == InstanceName)
                {
                    string resultType = currentBomInstance.getType();
                    string resultId = currentBomInstance.getID();

                    IDictionary<string, string> trafoAttributes;
                    trafoAttributes = new Dictionary<string, string>();
                    string trafoAttrName = GetSessionInfo().GetCatiaTrafoAttr();
                    trafoAttributes.Add(trafoAttrName, TrafoMatrix);

                    Item updateItem = _ArasUtilObj.UpdateItem(_Innovator,
                                                             _PdmSessionInfoObj.GetCatiaFileType(),
                                                             resultId,
                                                             resultType,
                                                             trafoAttributes,
                                                             false);

                    if (updateItem.isError())
                    {
                        AddErrorMessageToUser(updateItem);
                    }
                    else
                    {
                        // Each successful instance update adds an information message, which
                        // PerformAction writes into the response after the loop over instances.
                        _UserMessages.Add(new UserMessage("Updated instance '" + InstanceName + "' in BOM part-to-part relation.", MessageType.Information));
                    }
                }
            }
        }

        /// <summary>
        /// Turns a brace list into its entries: splitting on either brace and removing empty
        /// entries makes "{1}{2}{3}" into ["1", "2", "3"]. An empty element such as "{}"
        /// disappears, so the count reflects only non-empty entries.
        /// </summary>
        private string[] StringToList(string StringToConvert)
        {
            _ArasUtilObj.CheckForNull(StringToConvert, "Parameter StringToConvert is null.");
            string stringToConvert =
                TrimString(StringToConvert, '{', '}');

            char[] separator = new char[] {
                '}',
                '{'
            };
            string[] list =
                stringToConvert.Split(separator,
                                      System.StringSplitOptions.RemoveEmptyEntries);

            return list;
        }

        /// <summary>
        /// True only for the call made after the file upload; absent or other "information" values
        /// give false.
        /// </summary>
        protected bool IsLastUpdate()
        {
            bool lastUpdate = false;

            if (_RequestFunctionElement.HasAttribute("information"))
            {
                string information =
                    _RequestFunctionElement.GetAttribute("information");

                if (information == "UpdateAfterFileUpload")
                {
                    lastUpdate = true;
                }
            }

            return lastUpdate;
        }

        /// <summary>
        /// In BOM mode the newest generation is returned during any update call; otherwise only for
        /// the type named "CATDrawingType" in the session dictionary.
        /// </summary>
        protected bool ReturnNewestGenerationOfItem(string Type)
        {
            if (GetSessionInfo().UseBomPartStructure())
            {
                return IsCalledDuringUpdate();
            }

            string drawingType = _PdmSessionInfoObj.GetSessionInfoDictionary()["CATDrawingType"];

            if (Type == drawingType)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// True for calls made either before or after the file upload, so it covers more cases than
        /// IsLastUpdate.
        /// </summary>
        protected bool IsCalledDuringUpdate()
        {
            bool isCalledDuringUpdate = false;

            if (_RequestFunctionElement.HasAttribute("information"))
            {
                string information =
                    _RequestFunctionElement.GetAttribute("information");

                if (information == "UpdateBeforeFileUpload" || information == "UpdateAfterFileUpload")
                {
                    isCalledDuringUpdate = true;
                }
            }

            return isCalledDuringUpdate;
        }
    }
}
