/*
 * Entry point of the add-in: it takes the request item, opens a per-user log, parses the XML in
 * the "Content" property and picks a PdmAction subclass by the "name" attribute of the first
 * "function" element. Every action receives that element, the session info, the log and a response
 * "function" element inside a new "response" document, which it fills and returns from
 * PerformAction. The public ProcessRequest owns the log and disposes it after the private one
 * returns or throws. The private one logs any exception from the action with its stack trace and
 * rethrows it. The result is the response document's markup as a string.
 */
using Aras.IOM;
using PwbArasCommon;
using PwbServerAddin.Base;
using PwbServerAddin.PdmActions;
using PwbServerAddin.PdmActions.UpdatePdmFileData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace PwbServerAddin
{
    public class PwbServer
    {
        public string ProcessRequest(Innovator InnovatorObj, Item InputItem)
        {
            ArasUtil Util = new ArasUtil();

            // log directory variable must be set to create a logfile
            string LogDir;
            // File logging depends on the PwbServerLogDir variable, whose value becomes the log
            // directory.
            bool VarExists = Util.VariableExists(InnovatorObj, "PwbServerLogDir", out LogDir);
            TempFileWriter Log;
            if (VarExists)
            {
                // The name is built from the current user's login, so login "admin" gives
                // "PwbServerLog_admin.txt"; Append mode keeps lines from earlier requests.
                string LogFileName = "PwbServerLog_";
                string CurrentUserId = InnovatorObj.getUserID();

                Item UserItem = InnovatorObj.getItemById("User", CurrentUserId);
                Util.CheckItem(UserItem, "Object of type User does not exist.");
                string CurrentUserName = UserItem.getProperty("login_name");

                LogFileName += CurrentUserName;
                LogFileName += ".txt";
                Log = new TempFileWriter(LogDir, LogFileName, System.IO.FileMode.Append);
            }
            else
            {
                // Without the variable the writer gets empty directory and file names, yet it is
                // still created, so the code below can write to it in both cases.
                Log = new TempFileWriter("", "", System.IO.FileMode.Append);
            }

            string ResultInnerXml;
            // The using block disposes the log even when the inner ProcessRequest rethrows.
            using (Log)
            {
                ResultInnerXml = ProcessRequest(InnovatorObj, InputItem, Log);
            }

            return ResultInnerXml;
        }

        private string ProcessRequest(Innovator InnovatorObj, Item InputItem, TempFileWriter Log)
        {
            PdmSessionInfo SessionInfo = new PdmSessionInfo(InnovatorObj, ref Log);

            // content tag in HttpServiceRequest
            string ContentHttp = InputItem.getProperty("Content");

            XmlDocument ContentXml = new XmlDocument();
            // Assigning InnerXml parses Content; malformed markup throws XmlException here,
            // outside the try below, so it is not logged by that catch.
            ContentXml.InnerXml = ContentHttp;
            XmlUtil MyUtil = new XmlUtil();
            MyUtil.SetDebugWriter(ref Log);

            // find the first child of the request node, which should be the function node
            XmlElement RequestFunctionElement = MyUtil.GetFirstChildXmlElement(ContentXml.DocumentElement, "function");
            
            // GetAttribute returns an empty string when "name" is missing, which falls through to
            // DefaultAction.
            string FunctionName = RequestFunctionElement.GetAttribute("name");
            Log.WriteLine("PwbServer.ProcessRequest -> FunctionElem.Name:'" + RequestFunctionElement.Name + "', FunctionName:'" + FunctionName + "'");

            // Built before dispatch so every action writes into the same response structure, with
            // the request's function name already copied.
            XmlElement ResponseFunctionXmlElement = CreateResponseFunctionElement(RequestFunctionElement);

            PdmAction WorkerObject;
            switch (FunctionName)
            {
                case "login":
                    WorkerObject = new Login(InnovatorObj, RequestFunctionElement, SessionInfo, ref ResponseFunctionXmlElement, ref Log);
                    break;
                case "logout":
                    WorkerObject = new Logout(InnovatorObj, RequestFunctionElement, SessionInfo, ref ResponseFunctionXmlElement, ref Log);
                    break;
                case "getPwbSessionInformation":
                    WorkerObject = new GetPdmSessionInfo(InnovatorObj, RequestFunctionElement, SessionInfo, ref ResponseFunctionXmlElement, ref Log);
                    break;
                case "query":
                    WorkerObject = new Query(InnovatorObj, RequestFunctionElement, SessionInfo, ref ResponseFunctionXmlElement, ref Log);
                    break;
                case "execute":     // execute a saved query
                    WorkerObject = new Execute(InnovatorObj, RequestFunctionElement, SessionInfo, ref ResponseFunctionXmlElement, ref Log);
                    break;
                case "expand":
                    WorkerObject = new Expand(InnovatorObj, RequestFunctionElement, SessionInfo, ref ResponseFunctionXmlElement, ref Log);
                    break;
                case "multiExpand":
                     WorkerObject = new MultiExpand(InnovatorObj, RequestFunctionElement, SessionInfo, ref ResponseFunctionXmlElement, ref Log);
                    break;
                case "updatePdmFileData":
                    WorkerObject = new UpdatePdmFileData(InnovatorObj, RequestFunctionElement, SessionInfo, ref ResponseFunctionXmlElement, ref Log);
                    break;
                case "createItem":
                    WorkerObject = new CreateObject(InnovatorObj, RequestFunctionElement, SessionInfo, ref ResponseFunctionXmlElement, ref Log);
                    break;
                case "createRelation":
                    WorkerObject = new CreateRelation(InnovatorObj, RequestFunctionElement, SessionInfo, ref ResponseFunctionXmlElement, ref Log);
                    break;
                case "delete":
                    WorkerObject = new Delete(InnovatorObj, RequestFunctionElement, SessionInfo, ref ResponseFunctionXmlElement, ref Log);
                    break;
                // Both names share LockUnlock, which receives the same request element carrying
                // the name.
                case "checkIn":
                case "checkOut":
                    WorkerObject = new LockUnlock(InnovatorObj, RequestFunctionElement, SessionInfo, ref ResponseFunctionXmlElement, ref Log);
                    break;
                case "updateItem":
                    WorkerObject = new UpdateItem(InnovatorObj, RequestFunctionElement, SessionInfo, ref ResponseFunctionXmlElement, ref Log);
                    break;
                case "synchronizePart":
                    WorkerObject = new SynchronizePdmStructure(InnovatorObj, RequestFunctionElement, SessionInfo, ref ResponseFunctionXmlElement, ref Log);
                    break;
                case "synchronizeSubParts":
                    WorkerObject = new SynchronizeSubParts(InnovatorObj, RequestFunctionElement, SessionInfo, ref ResponseFunctionXmlElement, ref Log);
                    break;
                case "customExpand":
                    WorkerObject = new CustomExpand(InnovatorObj, RequestFunctionElement, SessionInfo, ref ResponseFunctionXmlElement, ref Log);
                    break;
                case "getFilteredModelsForPartSet":
                    WorkerObject = new GetFilteredModelsForParts(InnovatorObj, RequestFunctionElement, SessionInfo, ref ResponseFunctionXmlElement, ref Log);
                    break;
                case "delNewestFileOfBusObj":
                    WorkerObject = new DelNewestCadDocGeneration(InnovatorObj, RequestFunctionElement, SessionInfo, ref ResponseFunctionXmlElement, ref Log);
                    break;
                case "promote":
                    WorkerObject = new Promote(InnovatorObj, RequestFunctionElement, SessionInfo, ref ResponseFunctionXmlElement, ref Log);
                    break;
                case "revise":
                    WorkerObject = new Revise(InnovatorObj, RequestFunctionElement, SessionInfo, ref ResponseFunctionXmlElement, ref Log);
                    break;
                case "updateSubCmpRels":
                    WorkerObject = new UpdateSubCmpRels(InnovatorObj, RequestFunctionElement, SessionInfo, ref ResponseFunctionXmlElement, ref Log);
                    break;
                // Any other name, including an empty one, is handled by DefaultAction.
                default:
                    WorkerObject = new DefaultAction(InnovatorObj, RequestFunctionElement, SessionInfo, ref ResponseFunctionXmlElement, ref Log);
                    break;
            }

            // Starts as the response document but is replaced by whatever PerformAction returns.
            XmlDocument ConnectionResult = ResponseFunctionXmlElement.OwnerDocument;
            try
            {
                ConnectionResult = WorkerObject.PerformAction();
            }
            catch (Exception exc)
            {
                // Message and stack trace go to the log here; the bare rethrow below keeps the
                // original stack trace for the caller.
                Log.WriteLine("PwbServer.ProcessRequest -> Exception:'" + exc.Message + "'");

                Log.WriteLine ("PwbServer.ProcessRequest -> Stack Trace:");
                Log.WriteLine(exc.StackTrace);
                
                // rethrow
                throw;
            }

            // Returns the whole document, for example <response><function
            // name="revise">…</function></response>, not just the function element.
            return ConnectionResult.InnerXml;
        }

        /// <summary>
        /// Builds a new document holding &lt;response&gt;&lt;function
        /// name="..."/&gt;&lt;/response&gt; with the request's function name copied over and
        /// returns the inner function element; the caller reaches the document through
        /// OwnerDocument.
        /// </summary>
        private XmlElement CreateResponseFunctionElement(XmlElement RequestFunctionElement)
        {
            XmlDocument ResponseXmlDoc = new XmlDocument();

            XmlElement ResponseXmlElem = ResponseXmlDoc.CreateElement("response");
            ResponseXmlDoc.AppendChild(ResponseXmlElem);

            XmlElement FunctionXmlElem = ResponseXmlDoc.CreateElement("function");
            ResponseXmlElem.AppendChild(FunctionXmlElem);

            string FunctionName = RequestFunctionElement.GetAttribute("name");
            FunctionXmlElem.SetAttribute("name", FunctionName);

            return FunctionXmlElem;
        }
    }
}
