// The host start: plays the Aras server's part for the add-in on the server stand-in
// (stubs/Aras.IOM). Usage: PwbServerHost [--user LOGIN] FILE...
// A file whose root element is AML is imported with applyAML; any other file is a request that
// goes to PwbServer.ProcessRequest. Each result is printed.
using System;
using System.IO;
using System.Xml;
using Aras.IOM;
using PwbServerAddin;
using PwbServerAddin.ServerMethods;

namespace PwbServerHost
{
    public static class Program
    {
        public static int Main(string[] Args)
        {
            string LoginName = "admin";
            int First = 0;
            if (Args.Length > 1 && Args[0] == "--user")
            {
                LoginName = Args[1];
                First = 2;
            }
            try
            {
                Innovator InnovatorObj = Connect(LoginName, null);
                for (int i = First; i < Args.Length; i++)
                {
                    Console.WriteLine(Process(InnovatorObj, File.ReadAllText(Args[i])));
                }
                return 0;
            }
            catch (Exception Ex)
            {
                Console.Error.WriteLine(Ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// The server session of a user (a null connection string takes ARAS_STANDIN_DB), with the
        /// add-in's server methods registered.
        /// </summary>
        public static Innovator Connect(string LoginName, string ConnectionString)
        {
            Innovator InnovatorObj = new Innovator(LoginName, ConnectionString);
            InnovatorObj.Methods["PwbApplySQL"] = PwbServerMethods.PwbApplySQL;
            InnovatorObj.Methods["PwbUpdateBomQuantity"] = PwbServerMethods.PwbUpdateBomQuantity;
            InnovatorObj.ServerEvents["BOM Instance onAfterAdd"] = "PwbUpdateBomQuantity";
            InnovatorObj.ServerEvents["BOM Instance onAfterDelete"] = "PwbUpdateBomQuantity";
            Item Created = InnovatorObj.applySQL(PwbServerMethods.ChildsOfIdentityFunction);
            if (Created.isError())
                throw new InvalidOperationException(Created.getErrorString());
            return InnovatorObj;
        }

        /// <summary>Imports an AML document or answers a request; returns the text to print.</summary>
        public static string Process(Innovator InnovatorObj, string Text)
        {
            XmlDocument Document = new XmlDocument();
            Document.LoadXml(Text);
            if (Document.DocumentElement.Name == "AML")
            {
                Item Result = InnovatorObj.applyAML(Text);
                return Result.isError() ? "Error: " + Result.getErrorString() : Result.dom.OuterXml;
            }
            Item Request = InnovatorObj.newItem();
            Request.setProperty("Content", Text);
            return new PwbServer().ProcessRequest(InnovatorObj, Request);
        }
    }
}
