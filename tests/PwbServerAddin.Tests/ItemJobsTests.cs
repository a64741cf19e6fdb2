/*
 * Exercises the item functions createItem, query, execute and updateItem through Session, each
 * test on a fresh database with admin as the user. Items are created through the host and the
 * answer XML is read with Session.Value or Session.Values, so a result is checked both in the
 * direct response and in a later query.
 */
using System;
using Xunit;

namespace PwbServerAddin.Tests
{
    public class ItemJobsTests
    {
        /// <summary>
        /// Query for class /Part/Component with a wildcard item_number. P-3* matches both P-300 and
        /// P-301, so only the class narrows the result to the component. Tests reshape it with
        /// Replace, e.g. adding onlyCount to the o tag or swapping the pattern or the property
        /// name.
        /// </summary>
        private const string Query = "<o><a name=\"Class\">/Part/Component</a><d><a name=\"item_number\">P-3*</a></d></o>";

        [Fact]
        public void CreateItemMakesAnItemCheckedOutByTheUser()
        {
            using Session S = new Session();
            string Response = S.Request("createItem", "<o><a name=\"Class\">/Part/Component</a><d><a name=\"item_number\">P-300</a><a name=\"name\">Nut</a></d></o>");
            Assert.Equal("P-300", Session.Value(Response, "item_number"));
            // The creating user holds the lock on a new item, and admin is the Session's default
            // login.
            Assert.Equal("admin", Session.Value(Response, "PwbIsCheckedOutBy"));
            Assert.Equal("/Part/Component", Session.Value(Response, "Class"));
        }

        [Fact]
        public void QueryFindsWhatCreateItemMadeByItsClass()
        {
            using Session S = new Session();
            string Id = S.Create("/Part/Component", "P-300", "Nut");
            S.Create("/Part/Assembly", "P-301", "Frame");
            // P-301 also matches P-3* but is an assembly, so only the component's OBID is
            // expected.
            Assert.Equal(new[] { Id }, Session.Values(S.Request("query", Query), "OBID"));
            Assert.Contains("Found 1 item which matches the query criteria.", S.Request("query", Query.Replace("<o>", "<o onlyCount=\"true\">")));
            Assert.Contains("<return>NO_OBJECTS_FOUND</return>", S.Request("query", Query.Replace("P-3*", "X-*")));
            // An unknown property does not come back as an error element. The host throws, so the
            // test catches any exception and checks its message.
            Exception Ex = Assert.ThrowsAny<Exception>(() => S.Request("query", Query.Replace("item_number", "colour")));
            Assert.Contains("Property 'colour' not found for item type 'Part'.", Ex.Message);
        }

        [Fact]
        public void QueryWithGenerationListsEveryGeneration()
        {
            using Session S = new Session();
            string Id = S.Create("/CAD/Mechanical/Part", "C-300", "Nut model");
            // Updating a CAD part makes a new generation whose PwbSupersedes points at the first
            // OBID.
            string Update = S.Request("updateItem", Session.Object(Id, "/CAD/Mechanical/Part", "<d><a name=\"name\">Nut model 2</a></d>"));
            Assert.Equal(Id, Session.Value(Update, "PwbSupersedes"));
            string CadQuery = "<o><a name=\"Class\">/CAD/Mechanical/Part</a><d><a name=\"item_number\">C-300</a></d></o>";
            Assert.Equal(new[] { "2" }, Session.Values(S.Request("query", CadQuery), "generation"));
            // Without the generation element only the current generation 2 is found. With it, both
            // 1 and 2 are found, in that order.
            Assert.Equal(new[] { "1", "2" }, Session.Values(S.Request("query", "<generation/>" + CadQuery), "generation"));
        }

        [Fact]
        public void ExecuteRunsTheSavedCriteria()
        {
            using Session S = new Session();
            string Id = S.Create("/Part/Component", "P-300", "Nut");
            S.Create("/Part/Assembly", "P-301", "Frame");
            // The criteria are escaped AML, so the saved search selects Part items classed
            // Component and leaves out the assembly P-301.
            S.Import("<AML><Item type='SavedSearch' action='add' id='S1000000000000000000000000000001'><label>Components</label><itname>Part</itname>" +
                "<criteria>&lt;Item type='Part' action='get'&gt;&lt;classification&gt;Component&lt;/classification&gt;&lt;/Item&gt;</criteria></Item></AML>");
            // Two objects go in one request. The unknown id yields an error message in the
            // response, and the known one is still executed.
            string Response = S.Request("execute", Session.Object("UNKNOWN", "SavedSearch") + Session.Object("S1000000000000000000000000000001", "SavedSearch"));
            Assert.Contains("<pdmMessage type=\"ERROR\">Item does not exist</pdmMessage>", Response);
            Assert.Equal(new[] { Id }, Session.Values(Response, "OBID"));
        }

        [Fact]
        public void UpdateItemChangesTheValueAndTheNextQueryShowsIt()
        {
            using Session S = new Session();
            string Id = S.Create("/Part/Component", "P-300", "Nut");
            string Response = S.Request("updateItem", Session.Object(Id, "/Part/Component", "<d><a name=\"name\">Frame 2</a></d>"));
            Assert.Equal("Frame 2", Session.Value(Response, "name"));
            // Unlike the CAD part, a component is changed in place: there is no PwbSupersedes, and
            // the next query sees the new name.
            Assert.Null(Session.Value(Response, "PwbSupersedes"));
            Assert.Equal("Frame 2", Session.Value(S.Request("query", Query), "name"));
        }

        [Fact]
        public void TooLongValuesAreRefusedAndNothingIsWritten()
        {
            using Session S = new Session();
            // Forty characters are refused as too long for item_number.
            string Long = new string('A', 40);
            Assert.Contains("String exceeds the property length.", S.Request("createItem", Query.Replace("P-3*", Long)));
            // A* would match the refused number, so NO_OBJECTS_FOUND shows that nothing was
            // written.
            Assert.Contains("<return>NO_OBJECTS_FOUND</return>", S.Request("query", Query.Replace("P-3*", "A*")));
            string Id = S.Create("/Part/Component", "P-300", "Nut");
            // The valid name and the too long number go in one update. The error for the number
            // also keeps the name at Nut.
            string Response = S.Request("updateItem", Session.Object(Id, "/Part/Component", "<d><a name=\"name\">Bolt</a><a name=\"item_number\">" + Long + "</a></d>"));
            Assert.Contains("<pdmMessage type=\"ERROR\">String exceeds the property length.", Response);
            Assert.Equal("Nut", Session.Value(S.Request("query", Query), "name"));
        }

        [Fact]
        public void ADialogAttributeGivenTwiceKeepsTheFirst()
        {
            using Session S = new Session();
            // name is given twice, and the response shows only Bolt.
            string Response = S.Request("createItem", "<o><a name=\"Class\">/Part/Component</a><d><a name=\"item_number\">P-310</a><a name=\"name\">Bolt</a><a name=\"name\">Other</a></d></o>");
            Assert.Equal("Bolt", Session.Value(Response, "name"));
        }
    }
}
