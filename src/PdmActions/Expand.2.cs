using System;
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;
using PwbArasCommon;
using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions
{
    //Browse / Expand
    internal class Expand : PdmAction
    {
        //Constructor
        public Expand(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref XmlElement ResponseFunctionXmlElement, ref TempFileWriter Log)
            : base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref Log)
        { }

        //Public methods
        public override XmlDocument PerformAction()
        {
            _Log.WriteLine("Expand.PerformAction");

            //Read Request function and session info
            //Source
            string SourceKeyedName = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new List<string> { "o", "a" }, "name", GetSessionInfo().GetSessionInfoDictionary()["keyAttribute"]);
            string SourceClass = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new List<string> { "o", "a" }, "name", GetSessionInfo().GetSessionInfoDictionary()["classAttribute"]);
            SourceClass = _PdmNodeUtilObj.GetPdmMainClass(SourceClass);

            //Relation Part
            string RelationClass = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new List<string> { "o", "r", "a" }, "name", GetSessionInfo().GetSessionInfoDictionary()["classAttribute"]);
            string ExpandMainClass = _PdmNodeUtilObj.GetPdmMainClass(RelationClass);
            string ExpandSubClass = _PdmNodeUtilObj.GetPdmSubClass(RelationClass);

            string RelationshipMethod = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new List<string> { "o", "r", "a" }, "name", GetSessionInfo().GetSessionInfoDictionary()["relationshipAttribute"]);
            // Only the suffix is checked, so any method name ending in "LeftToRight" or
            // "RightToLeft" is accepted; anything else is rejected below.
            bool RelationMethodLeftToRight = RelationshipMethod.EndsWith("LeftToRight");
            bool RelationMethodRightToLeft = RelationshipMethod.EndsWith("RightToLeft");

            _Log.WriteLine("Expand -> '" + SourceKeyedName + "' / '" + SourceClass + "' / '" + ExpandMainClass + "' / '" + RelationshipMethod + "' / '" + RelationMethodLeftToRight + "' / '" + RelationMethodRightToLeft + "'");

            // Every exception from here on, including the direction check, is logged and turned
            // into an information message, so the caller always gets the response document back.
            try
            {
                //RelationshipMethod check
                if (!RelationMethodLeftToRight && !RelationMethodRightToLeft)
                {
                    throw new System.ApplicationException("PwbServer.Expand -> relation direction '" + RelationshipMethod + "' is not valid !");
                }

                //ExpectedObjectClass attribute reading
                string ExpectedObjectClass = "";
                // A left-to-right expand leaves the expected class empty; only right-to-left reads
                // ExpectedObjectClass from the request.
                if (RelationMethodLeftToRight)
                {
                    ExpectedObjectClass = "";
                }
                else
                {
                    ExpectedObjectClass = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new List<string> { "o", "r", "a" }, "name", "ExpectedObjectClass");
                    ExpectedObjectClass = _PdmNodeUtilObj.GetPdmMainClass(ExpectedObjectClass);
                }

                //AdditionalInfo attribute
                string AdditionalInfo = "";
                AdditionalInfo = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new List<string> { "o", "r", "a" }, "name", "AdditionalInfo");

                //Display message
                string DisplayMessage = "";

                //Source
                Item SourceObj = _Innovator.getItemById(SourceClass, SourceKeyedName);
                _ArasUtilObj.CheckItem(SourceObj, "Object of type " + SourceClass + " does not exist.");

                // These checks run after CheckItem and only matter if it lets a null or error item
                // through.
                if (SourceObj == null)
                {
                    throw new PwbException("Selected " + SourceClass + " object does not exist.");
                }

                if (SourceObj.isError())
                {
                    throw new PwbException("Expand.PerformAction -> SourceItem is error:'" + SourceObj.getErrorString() + "' !");
                }

                PdmObject Source = new PdmObject(_Innovator, GetSessionInfo(), ref SourceObj, ref _ResponseXmlDoc, ref _Log);
                PdmTree tree = new PdmTree(_Innovator, GetSessionInfo(), Source, ref _ResponseXmlDoc, ref _Log);
                bool result = tree.Expand(ExpandMainClass, ExpandSubClass, RelationMethodLeftToRight, ExpectedObjectClass, AdditionalInfo, ref DisplayMessage);
                // A false result is not an error: the tree's display message goes to the user and
                // nothing is appended.
                if (!result)
                {
                    AddMessageToUser(DisplayMessage, MessageType.Information);
                    return _ResponseXmlDoc;
                }

                //Add result to response document
                tree.AppendToXML(ref _ResponseFunctionXmlElement);
            }
            catch (Exception Ex)
            {
                _Log.WriteLine("Expand.PerformAction -> caught exception: '" + Ex.Message + "'");
                _Log.WriteLine(Ex.StackTrace);
                AddMessageToUser("No item returned from expand.", MessageType.Information);
            }
            return _ResponseXmlDoc;
        }
    } //end of class Expand
} //end of namespace
