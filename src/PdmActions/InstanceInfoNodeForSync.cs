/*
 * Reads one CATIA instance's properties from a request node: name, unit, description and a 4x4
 * transformation matrix. All values come from the catiaProperties child and are kept as strings
 * behind read/write properties. GetXmlElement writes a psnInstanceInformation element into the
 * response document, carrying only the instance name.
 */
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;

using PwbArasCommon;
using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions
{
    class InstanceInfoNodeForSync : NodeForSync
    {
        protected Matrix _TrafoMatrix;
        protected string _CatiaInstanceName;
        protected string _CatiaUnit;
        protected string _CatiaInstanceDescription;
        
        public InstanceInfoNodeForSync(XmlElement RequestDrwNodeXmlElement, Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, 
                                       ref XmlElement ResponseFunctionXmlElement, ref List<UserMessage> UserMessages, ref TempFileWriter Log) :
            base(RequestDrwNodeXmlElement, InnovatorObj, PdmSessionInfoObj, 
                            ref ResponseFunctionXmlElement, ref UserMessages, ref Log)
        {
            XmlUtil XmlUtilObj = new XmlUtil();
            XmlElement CatiaProperties = XmlUtilObj.GetFirstChildXmlElement(_RequestNodeXmlElement, "catiaProperties");
            _CatiaInstanceName = XmlUtilObj.GetNodeValueByXPath(CatiaProperties, "a[@name=\"CatiaInstanceName\"]");
            _CatiaUnit = XmlUtilObj.GetNodeValueByXPath(CatiaProperties, "a[@name=\"CatiaUnit\"]");
            _CatiaInstanceDescription = XmlUtilObj.GetNodeValueByXPath(CatiaProperties, "a[@name=\"CatiaInstanceDescription\"]");
            XmlUtilObj.GetFirstChildXmlElement(_RequestNodeXmlElement, "catiaMatrix");
            // Its sixteen cells are filled from attributes named CatiaMatrix11 to CatiaMatrix44 in
            // catiaProperties.
            _TrafoMatrix = new Matrix(4, 4);
            for (int Row = 1; Row <= 4; Row++)
            {
                for (int Column = 1; Column <= 4;  Column++)
	            {
                    // The name is the one-based row followed by the one-based column. For example,
                    // Row 2 and Column 3 give CatiaMatrix23, which is stored at zero-based index
                    // [1,2].
                    string CatiaMatrixName = "CatiaMatrix" + Row + Column;
                    string CatiaMatrixValue = XmlUtilObj.GetNodeValueByXPath(CatiaProperties, "a[@name=\"" + CatiaMatrixName + "\"]");
                    _TrafoMatrix[Row -1 ,Column -1] = CatiaMatrixValue;
	            }
            }
        }
        
        public string CatiaInstanceName
        {
            get { return _CatiaInstanceName; }
            set { _CatiaInstanceName = value; }
        }
        
        public string CatiaUnit
        {
            get { return _CatiaUnit; }
            set { _CatiaUnit = value; }
        }
        
        public string CatiaInstanceDescription
        {
            get { return _CatiaInstanceDescription; }
            set { _CatiaInstanceDescription = value; }
        }
        
        public Matrix CatiaMatrix
        {
            get { return _TrafoMatrix; }
            set { _TrafoMatrix = value; }
        }
        
        public XmlElement GetXmlElement()
        {
            // Created in the document cached by the base class, so the caller can append it to the
            // response. This method does not append it.
            XmlElement RootElement = _ResponseXmlDocument.CreateElement("psnInstanceInformation");
            XmlElement CatiaPropertiesElement = _ResponseXmlDocument.CreateElement("catiaProperties");
            RootElement.AppendChild(CatiaPropertiesElement);
            // Only the instance name is written. Unit, description and matrix are not part of this
            // element.
            AddPdmAttribute("CatiaInstanceName", _CatiaInstanceName, ref CatiaPropertiesElement);
            return RootElement;
        }
    }
}
