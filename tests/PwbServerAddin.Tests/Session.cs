/*
 * Gives each test its own PostgreSQL database and an admin session on it through the host's
 * Program.Connect, loads the product data from PwbServerData.aml and wraps requests to
 * Program.Process. The static helpers build request XML (Object) and read attributes out of
 * responses (Values, Value). Create, Relate and Current combine both. Dispose drops the database
 * again, so each Session sits in a using block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Aras.IOM;
using Npgsql;

namespace PwbServerAddin.Tests
{
    /// <summary>A database of its own with the product's data imported, and the host start's session on it.</summary>
    public sealed class Session : IDisposable
    {
        /// <summary>
        /// Connection string with the per-test database name, used by Connect and by Dispose.
        /// </summary>
        public readonly string ConnectionString;
        /// <summary>
        /// Default user for Import and Request.
        /// </summary>
        public readonly Innovator Admin;

        public Session()
        {
            // Server settings come from an environment variable, with a local default. Only the
            // database name is replaced below.
            NpgsqlConnectionStringBuilder Builder = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("ARAS_STANDIN_DB")
                ?? "Host=localhost;Username=postgres;Password=postgres;Database=pwbserver");
            // A new GUID in N format gives a fresh name for each Session, e.g. pwbtest_ followed
            // by 32 hex digits, so tests share no data.
            Builder.Database = "pwbtest_" + Guid.NewGuid().ToString("N");
            ConnectionString = Builder.ConnectionString;
            Admin = Connect("admin");
            string DataFile = Path.Combine(AppContext.BaseDirectory, "PwbServerData.aml");
            // The data file is read from the folder the tests run from. Import throws on an error
            // answer, so a broken data file fails the constructor.
            Import(File.ReadAllText(DataFile));
        }

        public Innovator Connect(string LoginName)
        {
            return PwbServerHost.Program.Connect(LoginName, ConnectionString);
        }

        public void Import(string Aml)
        {
            string Result = PwbServerHost.Program.Process(Admin, Aml);
            // Process returns error text here instead of throwing, so any answer starting with
            // "Error: " becomes an exception.
            if (Result.StartsWith("Error: "))
                throw new InvalidOperationException(Result);
        }

        /// <summary>Sends one function request with the given attributes and body; returns the response.</summary>
        public string Request(string Function, string Body = "", string Attributes = "", Innovator User = null)
        {
            // Attributes go into the function tag as raw text, e.g. information="-". Without a
            // User, the request runs as admin.
            return PwbServerHost.Program.Process(User ?? Admin,
                "<request><function name=\"" + Function + "\" " + Attributes + ">" + Body + "</function></request>");
        }

        /// <summary>The values of the attribute Name of every object (o) or relation (r) in a response.</summary>
        public static List<string> Values(string Response, string Name, string Element = "o")
        {
            XmlDocument Document = new XmlDocument();
            Document.LoadXml(Response);
            List<string> Result = new List<string>();
            // Matches a attributes directly under each o or r element, and also v entries inside a
            // PwbInfo attribute. Results come in document order.
            foreach (XmlNode Node in Document.SelectNodes("//" + Element + "/a[@name='" + Name + "'] | //" + Element + "/a[@name='PwbInfo']/v[@name='" + Name + "']"))
                Result.Add(Node.InnerText);
            return Result;
        }

        public static string Value(string Response, string Name, string Element = "o")
        {
            List<string> Found = Values(Response, Name, Element);
            // Null when the name is missing, which tests use to check that an attribute is absent.
            return Found.Count > 0 ? Found[0] : null;
        }

        /// <summary>Creates an item through createItem and returns its OBID.</summary>
        public string Create(string Class, string Number, string Name = "")
        {
            // The OBID is read from the first o element of the createItem response.
            return Value(Request("createItem", "<o><a name=\"Class\">" + Class + "</a><d><a name=\"item_number\">" + Number +
                "</a><a name=\"name\">" + Name + "</a></d></o>"), "OBID");
        }

        /// <summary>Creates a relation through createRelation and returns the response.</summary>
        public string Relate(string Class, string Left, string LeftClass, string Right, string RightClass, string Body = "")
        {
            // Left and Right are OBIDs, with their class paths in Class1 and Class2. Body goes
            // inside the o element, e.g. a quantity in a d element or a leftObject.
            return Request("createRelation", "<o><a name=\"Class\">" + Class + "</a><a name=\"Left\">" + Left + "</a><a name=\"Class1\">" + LeftClass +
                "</a><a name=\"Right\">" + Right + "</a><a name=\"Class2\">" + RightClass + "</a>" + Body + "</o>");
        }

        /// <summary>The current item of a type with that item_number, as a query answers it.</summary>
        public string Current(string Class, string Number)
        {
            // Without the generation element, the query finds only the current generation.
            return Request("query", "<o><a name=\"Class\">" + Class + "</a><d><a name=\"item_number\">" + Number + "</a></d></o>");
        }

        public static string Object(string Id, string Class, string Body = "")
        {
            return "<o><a name=\"OBID\">" + Id + "</a><a name=\"Class\">" + Class + "</a>" + Body + "</o>";
        }

        public void Dispose()
        {
            // Pooled connections are cleared first. The drop runs from the postgres database, and
            // WITH (FORCE) ends any connection still open on the test database.
            NpgsqlConnection.ClearAllPools();
            NpgsqlConnectionStringBuilder Builder = new NpgsqlConnectionStringBuilder(ConnectionString);
            string Database = Builder.Database;
            Builder.Database = "postgres";
            using NpgsqlConnection Connection = new NpgsqlConnection(Builder.ConnectionString);
            Connection.Open();
            new NpgsqlCommand("DROP DATABASE IF EXISTS \"" + Database + "\" WITH (FORCE)", Connection).ExecuteNonQuery();
        }
    }
}
