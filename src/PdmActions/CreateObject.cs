using System;
using System.Xml;
using System.Collections.Generic;
using System.Reflection;
using Aras.IOM;
using PwbArasCommon;
using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions
{
    internal class CreateObject : PdmAction
    {
        #region CONSTRUCTOR & DESTRUCTOR...
        public CreateObject(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref XmlElement ResponseFunctionXmlElement, ref TempFileWriter Log)
            : base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref Log)

        {
        }
        #endregion

        /// <summary>
        /// Reads the requested type and dialog values, creates and locks the item, and appends it
        /// to the response. Returns the response document with only an error message if creation
        /// fails.
        /// </summary>
        public override XmlDocument PerformAction()
        {
            _Log.WriteLine("CreateObject.PerformAction");
            string type = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new List<string>() { "o", "a" });
            string mainClass = _PdmNodeUtilObj.GetPdmMainClass(type);
            XmlNode dialog = _RequestFunctionElement.SelectSingleNode("o/d");
            IDictionary<String, String> values = _XmlUtilObj.GetDialogNodeValues(dialog);

            // A type that differs from its main class is treated as a classification of that
            // class, so the item is created as the main class with the sub class of the type stored
            // under "classification".
            if (mainClass != type)
            {
                // Add throws if the dialog already supplied a "classification" key.
                values.Add("classification", _PdmNodeUtilObj.GetPdmSubClass(type));
            }

            PdmNodeUtil pdmNodeUtil = new PdmNodeUtil();
            // Get the PDM main and sub class of the mainClass type
            string pdmMainClass = "";
            string pdmSubClass = "";
            pdmNodeUtil.GetPdmClassInformation(mainClass, ref pdmMainClass, ref pdmSubClass);

            IDictionary<String, String> actualAttributeValues = null;
            // Dialog attributes are pre-processed only for the session's BOM object type; the flag
            // telling whether the custom method was called is not used here.
            if (pdmMainClass == _PdmSessionInfoObj.GetArasBomObjectType())
            {
                bool calledCustomMethod = false;
                pdmNodeUtil.PreProcessDialogAttributes(
                    GetSessionInfo(),
                    _Innovator,
                    mainClass,
                    values,
                    null,
                    out actualAttributeValues, out calledCustomMethod);
            }
            // An empty or absent pre-processing result falls back to the raw dialog values, so the
            // item is always created with some attribute set.
            if (actualAttributeValues == null || (actualAttributeValues != null && actualAttributeValues.Count == 0))
            {
                actualAttributeValues = values;
            }

            Item newItem = _ArasUtilObj.CreateItem(
                _Innovator,
                _PdmSessionInfoObj.GetTypeInfo(),
                _PdmSessionInfoObj.GetCatiaFileType(),
                _PdmSessionInfoObj.GetCatiaDocAuthoringTool(),
                mainClass,
                actualAttributeValues);

            if (newItem.isError())
            {
                AddErrorMessageToUser(newItem);
                return _ResponseXmlDoc;
            }

            // Locking replaces newItem with the result of the lock call, and that result is what
            // gets written to the response.
            newItem = _ArasUtilObj.LockItem(_Innovator, newItem.getType(), newItem.getID());

            PdmObject obj = new PdmObject(_Innovator, GetSessionInfo(), ref newItem, ref _ResponseXmlDoc, ref _Log);
            _ResponseFunctionXmlElement.AppendChild(obj.GetXmlElement());

            return _ResponseXmlDoc;
        }
    }
}
