/*
 * Handles the checkIn and checkOut request functions by unlocking or locking each requested PDM
 * object and the relations one level below it. PerformAction reads each o element of the request,
 * checks the function name, unlocks or locks a Part or CAD object through PdmObject, and writes
 * messages and changed objects into the response. LockUnlockRelations then expands the BOM, the
 * Part-to-CAD link and the CAD structure one level down with PdmTree and applies the same
 * operation to each relation found.
 */
using System;
using System.Collections.Generic;
using Aras.IOM;
using System.Xml;
using PwbServerAddin.Base;
using PwbArasCommon;

namespace PwbServerAddin.PdmActions
{
    internal class LockUnlock : PdmAction
    {
        public LockUnlock(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj,
               ref XmlElement ResponseFunctionXmlElement, ref TempFileWriter Log)
            : base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref Log)
        {
        }

        #region Methodes

        public override XmlDocument PerformAction()
        {
            _Log.WriteLine("LockUnlock.PerformAction");
            // Each o element is one object; PwbException failures are reported per object and the
            // loop moves on to the next one.
            XmlNodeList nodes = _RequestFunctionElement.SelectNodes("o");

            foreach (XmlNode objectNode in nodes)
            {
                string OBID = _XmlUtilObj.GetNodeValueByXPath(objectNode, "a[@name=\"OBID\"]");
                _Log.WriteLine("PwbServer.CheckInOut : OBID = [" + OBID + "]");

                string pdmClass = _XmlUtilObj.GetNodeValueByXPath(objectNode, "a[@name=\"Class\"]");
                pdmClass = _PdmNodeUtilObj.GetPdmMainClass(pdmClass);

                _Log.WriteLine("PwbServer.CheckInOut : pdmClass = [" + pdmClass + "]");

                bool isCATIAFileType = GetSessionInfo().IsCatiaFileType(pdmClass);

                string checkName = _RequestFunctionElement.GetAttribute("name");
                // The name is checked inside the loop and outside the try, so an unknown name
                // raises ApplicationException and stops the whole action; with no o elements it is
                // never checked.
                if (checkName != "checkIn" && checkName != "checkOut")
                {
                    throw new ApplicationException("LockUnlock.PerformAction -> invalid function name '" + checkName + "' !");
                }

                try
                {
                    string pdmMainClass = _PdmNodeUtilObj.GetPdmMainClass(pdmClass);
                    // Only Part and CAD main classes are accepted; anything else is reported to
                    // the user as an error through the catch below.
                    bool isObject = pdmMainClass == "Part" || pdmMainClass == "CAD";
                                    
                    if (!isObject)
                    {
                        throw new PwbException("Lock/Unlock is not allowed for relations.");
                    }

                    Item PdmObjItem = _Innovator.getItemById(pdmClass, OBID);

                    _ArasUtilObj.CheckItem(PdmObjItem, "Object of type " + pdmClass + " does not exist.");

                    PdmObject pdmObj = new PdmObject(_Innovator, GetSessionInfo(), ref PdmObjItem, ref _ResponseXmlDoc, ref _Log);

                    string verb = null;
                    // checkIn unlocks and checkOut locks; the verb only shapes the user messages.
                    if (checkName == "checkIn")
                    {
                        verb = "Unlocked";
                        PdmObjItem = pdmObj.Unlock();
                       
                    }
                    else
                    {
                        verb = "Locked";
                        PdmObjItem = pdmObj.Lock();
                    }
                    // The returned item is checked before anything is reported; changed objects
                    // are appended to the response before the three relation passes, which lock
                    // exactly when the function is checkOut.
                    _ArasUtilObj.CheckItem(PdmObjItem);
                    foreach (string aChangedItemName in pdmObj.ListOfChangedObjNames)
                    {
                        AddMessageToUser(verb + " PDM object \"" + aChangedItemName + "\".");
                    }
                    foreach (PdmObject aChangedPdmObject in pdmObj.ListOfChangedItems)
                    {
                        _ResponseFunctionXmlElement.AppendChild(aChangedPdmObject.GetXmlElement());
                    }
                    // expand structure if expected from checkout function
                    LockUnlockRelations(pdmObj, _PdmSessionInfoObj.GetArasBomRelationType(), _PdmSessionInfoObj.GetArasBomObjectType(), (checkName == "checkOut"));
                    // PART to CAD verknuepfung aufloesen
                    LockUnlockRelations(pdmObj, _PdmSessionInfoObj.GetPartToCadDocRelation(), _PdmSessionInfoObj.GetCatiaFileType(), (checkName == "checkOut"));
                    // CAD struktur aufloesen
                    LockUnlockRelations(pdmObj, _PdmSessionInfoObj.GetCatiaDocStructMainClass(), _PdmSessionInfoObj.GetCatiaFileType(), (checkName == "checkOut"));
                }
                catch (PwbException ex)
                {
                    Item ErrorItem = ex.ErrorItem;
                    if (ErrorItem != null)
                    {
                        AddErrorMessageToUser(ErrorItem);
                    }
                    else
                    {
                        AddMessageToUser(ex.Message, MessageType.Error);
                    }
                }
            }
            return _ResponseXmlDoc;
        }

        /// <summary>
        /// Expands one level down from Root with the given relation type and locks or unlocks each
        /// relation found. Because Expand gets empty additional info, the CAD structure relation
        /// takes the ExpandSingleLevel path, while the Part-to-CAD relation goes through
        /// ExpandPartCadRelation.
        /// </summary>
        protected void LockUnlockRelations(PdmObject Root, string RelationType, string ExpectedObjectClass, bool IsLock)
        {
            _ArasUtilObj.CheckForNull(Root, "Parameter Root is null.");
            PdmTree tree = new PdmTree(_Innovator, GetSessionInfo(), Root, ref _ResponseXmlDoc, ref _Log);

            string resultString = "";
            bool isExpansionSuccessful = tree.Expand(RelationType, true, ExpectedObjectClass, ref resultString);

            // A failed expansion ends quietly; the failure text PdmTree adds to resultString is
            // not passed on to the user.
            if (!isExpansionSuccessful)
            {
                return;
            }

            ICollection<PdmRelation> Results = tree.GetRelations();
            // A failure on one relation becomes a warning or error message, and the remaining
            // relations are still processed.
            foreach (PdmRelation pdmRelationObj in Results)
            {
                try
                {
                    if (IsLock)
                    {
                        pdmRelationObj.BasicLock();
                    }
                    else
                    {
                        pdmRelationObj.BasicUnlock();
                    }
                }
                catch (PwbException ex)
                {
                    Item ErrorItem = ex.ErrorItem;
                    if (ErrorItem != null)
                    {
                        AddErrorMessageToUser(ErrorItem);
                    }
                    else
                    {
                        AddMessageToUser(ex.Message, MessageType.Warning);
                    }
                }
            }
            // All expanded relations are appended to the response, including those whose lock or
            // unlock failed.
            tree.AppendRelationsToXML(_ResponseFunctionXmlElement);
        }
        #endregion Methodes    
    }
}
