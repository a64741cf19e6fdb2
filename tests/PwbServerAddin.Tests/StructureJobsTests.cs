/*
 * Checks how createRelation, expand, multiExpand, customExpand, getFilteredModelsForPartSet,
 * updateSubCmpRels and updateItem handle Part BOM, Part CAD and CAD structure relations. Most
 * tests start from Product, which builds a small assembly with its CAD documents, then check which
 * items, relations and instance names the functions return. The left item's OBID from each
 * relation response replaces the stored id before the next step.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace PwbServerAddin.Tests
{
    public class StructureJobsTests
    {
        /// <summary>
        /// Class paths of the parts and CAD documents used by every test.
        /// </summary>
        private const string Assembly = "/Part/Assembly", Component = "/Part/Component", CadAssembly = "/CAD/Mechanical/Assembly", CadPart = "/CAD/Mechanical/Part";

        /// <summary>P-1 with the children P-2 and P-3, each with its CAD document; C-1 holds C-2 and C-3.</summary>
        private static Dictionary<string, string> Product(Session S)
        {
            // Each key is an item_number, and each value is the OBID to use next for that item.
            Dictionary<string, string> Ids = new Dictionary<string, string>
            {
                { "P-1", S.Create(Assembly, "P-1", "Frame") }, { "P-2", S.Create(Component, "P-2", "Leg") }, { "P-3", S.Create(Component, "P-3", "Top") },
                { "C-1", S.Create(CadAssembly, "C-1", "Frame model") }, { "C-2", S.Create(CadPart, "C-2", "Leg model") }, { "C-3", S.Create(CadPart, "C-3", "Top model") },
            };
            foreach (string N in new[] { "1", "2", "3" })
                Ids["P-" + N] = Session.Value(S.Relate("Part CAD", Ids["P-" + N], N == "1" ? Assembly : Component, Ids["C-" + N], N == "1" ? CadAssembly : CadPart), "OBID");
            foreach (string N in new[] { "2", "3" })
            {
                // Both children are added to P-1 and to C-1 in turn, so each keeps the OBID from
                // its second relation.
                Ids["P-1"] = Session.Value(S.Relate("Part BOM", Ids["P-1"], Assembly, Ids["P-" + N], Component, "<d><a name=\"quantity\">1</a></d>"), "OBID");
                Ids["C-1"] = Session.Value(S.Relate("/CAD Structure/Structure", Ids["C-1"], CadAssembly, Ids["C-" + N], CadPart), "OBID");
            }
            return Ids;
        }

        private static string Expand(string Function, string Id, string Class, string Relation, string Direction, string Extra = "")
        {
            // Wraps one r element with the relation class, the direction and optional attributes
            // such as ExpectedObjectClass into the object to expand.
            return Session.Object(Id, Class, "<r><a name=\"Class\">" + Relation + "</a><a name=\"Relationship\">" + Direction + "</a>" + Extra + "</r>");
        }

        [Fact]
        public void CreateRelationMakesAPartBomOnceWithItsInstance()
        {
            using Session S = new Session();
            string Left = S.Create(Assembly, "P-1", "Frame"), Right = S.Create(Component, "P-2", "Leg");
            string Response = S.Relate("Part BOM", Left, Assembly, Right, Component, "<d><a name=\"quantity\">1</a></d>");
            // Part BOM instance names are in braces and numbered from 1 after the child's number.
            Assert.Equal("{P-2.1}", Session.Value(Response, "CatiaInstanceNames", "r"));
            Assert.Equal("1", Session.Value(Response, "quantity", "r"));
            Assert.Equal("P-1", Session.Value(Response, "item_number"));
            Left = Session.Value(Response, "OBID");
            // A second Part BOM between the same pair is refused, even from the left OBID the
            // first response gave.
            Assert.Contains("<pdmMessage type=\"ERROR\">Relation already exists</pdmMessage>", S.Relate("Part BOM", Left, Assembly, Right, Component));
        }

        [Fact]
        public void CadStructureInstanceNamesAreNumberedPerPair()
        {
            using Session S = new Session();
            string Left = S.Create(CadAssembly, "C-1", "Frame model"), Right = S.Create(CadPart, "C-2", "Leg model");
            string First = S.Relate("/CAD Structure/Structure", Left, CadAssembly, Right, CadPart);
            // CAD structure instances are counted per pair, so the first C-1 to C-2 relation is
            // C-2.1.
            Assert.Equal("C-2.1", Session.Value(First, "pwb_catia_instance_name", "r"));
            // The second relation starts from the first response's left OBID and also gives it in
            // leftObject. It yields C-2.2 and a new left OBID that supersedes the first.
            string Second = S.Relate("/CAD Structure/Structure", Session.Value(First, "OBID"), CadAssembly, Right, CadPart, "<leftObject>" + Session.Object(Session.Value(First, "OBID"), CadAssembly) + "</leftObject>");
            Assert.Equal("C-2.2", Session.Value(Second, "pwb_catia_instance_name", "r"));
            Assert.Equal(Session.Value(First, "OBID"), Session.Value(Second, "PwbSupersedes"));
            Assert.NotEqual(Session.Value(First, "OBID"), Session.Value(Second, "OBID"));
            // The class written as CAD Structure, without slashes, still continues the numbering
            // with C-2.3.
            Assert.Equal("C-2.3", Session.Value(S.Relate("CAD Structure", Session.Value(Second, "OBID"), CadAssembly, Right, CadPart), "pwb_catia_instance_name", "r"));
        }

        [Fact]
        public void ExpandShowsTheRelationsCreateRelationMade()
        {
            using Session S = new Session();
            Dictionary<string, string> Ids = Product(S);
            string Response = S.Request("expand", Expand("expand", Ids["P-1"], Assembly, "Part BOM", "LeftToRight"));
            // Relations come in document order, and item_numbers list the children before the
            // expanded parent.
            Assert.Equal(new[] { "{P-2.1}", "{P-3.1}" }, Session.Values(Response, "CatiaInstanceNames", "r"));
            Assert.Equal(new[] { "P-2", "P-3", "P-1" }, Session.Values(Response, "item_number"));
            Assert.Equal(new[] { "C-1", "P-1" }, Session.Values(S.Request("expand", Expand("expand", Ids["P-1"], Assembly, "Part CAD", "LeftToRight")), "item_number"));
            // Expanding RightToLeft from the CAD part with ExpectedObjectClass Component finds P-2
            // first, then C-2 itself.
            Assert.Equal(new[] { "P-2", "C-2" }, Session.Values(S.Request("expand", Expand("expand", Ids["C-2"], CadPart, "Part CAD", "RightToLeft",
                "<a name=\"ExpectedObjectClass\">" + Component + "</a>")), "item_number"));
            Response = S.Request("expand", Expand("expand", Ids["C-1"], CadAssembly, "/CAD Structure/Structure", "LeftToRight", "<a name=\"AdditionalInfo\">AsSaved</a>"));
            Assert.Equal(new[] { "C-2.1", "C-3.1" }, Session.Values(Response, "pwb_catia_instance_name", "r"));
            // An unknown direction gives a message in the expand response, while multiExpand below
            // throws.
            Assert.Contains("No item returned from expand.", S.Request("expand", Expand("expand", Ids["P-1"], Assembly, "Part BOM", "Down")));
        }

        [Fact]
        public void MultiExpandWalksTheWholeTreeDownAndUp()
        {
            using Session S = new Session();
            Dictionary<string, string> Ids = Product(S);
            string Grandchild = S.Create(Component, "P-4", "Foot");
            // P-4 goes under P-2, so the tree has three Part BOM relations: P-1 to P-2, P-1 to P-3
            // and P-2 to P-4.
            Ids["P-2"] = Session.Value(S.Relate("Part BOM", Ids["P-2"], Component, Grandchild, Component, "<d><a name=\"quantity\">1</a></d>"), "OBID");
            string Down = S.Request("multiExpand", Expand("multiExpand", Ids["P-1"], Assembly, "Part BOM", "LeftToRight"));
            Assert.Equal(3, Session.Values(Down, "OBID", "r").Count);
            Assert.Contains("P-4", Session.Values(Down, "item_number"));
            string Up = S.Request("multiExpand", Expand("multiExpand", Grandchild, Component, "Part BOM", "RightToLeft", "<a name=\"ExpectedObjectClass\">" + Assembly + "</a>"));
            // Walking up from P-4 reaches P-2 and P-1. The SortedSet makes the check ignore order
            // and repeats.
            Assert.Equal(new[] { "P-1", "P-2", "P-4" }, new SortedSet<string>(Session.Values(Up, "item_number")));
            Exception Ex = Assert.ThrowsAny<Exception>(() => S.Request("multiExpand", Expand("multiExpand", Ids["P-1"], Assembly, "Part BOM", "Down")));
            Assert.Contains("relation direction 'Down' is not valid", Ex.Message);
        }

        [Fact]
        public void CustomExpandTakesTheLinkedCadAndFilteredModelsTheNewestGeneration()
        {
            using Session S = new Session();
            Dictionary<string, string> Ids = Product(S);
            // Newer is the second generation of C-2, made by the update.
            string Newer = Session.Value(S.Request("updateItem", Session.Object(Ids["C-2"], CadPart, "<d><a name=\"name\">Leg model 2</a></d>")), "OBID");
            string Response = S.Request("customExpand", Session.Object(Ids["P-2"], "Part"));
            // customExpand from P-2 returns P-2 and the linked C-2 OBID, not Newer, with one
            // relation.
            Assert.Equal(new[] { Ids["P-2"], Ids["C-2"] }, Session.Values(Response, "OBID"));
            Assert.Single(Session.Values(Response, "OBID", "r"));
            Response = S.Request("getFilteredModelsForPartSet", "<partToFileInfo><partToFilePdmTreeInfo>" + Session.Object(Ids["P-2"], "") + Session.Object(Ids["P-3"], "") + "</partToFilePdmTreeInfo></partToFileInfo>");
            // For the part set, the newest generation of each linked model comes back: Newer for
            // P-2 and C-3 for P-3, but not the old C-2.
            Assert.Contains(Newer, Session.Values(Response, "OBID"));
            Assert.Contains(Ids["C-3"], Session.Values(Response, "OBID"));
            Assert.DoesNotContain(Ids["C-2"], Session.Values(Response, "OBID"));
            Assert.Contains("Object of type Part does not exist.", Assert.ThrowsAny<Exception>(() => S.Request("customExpand", Session.Object("UNKNOWN", "Part"))).Message);
            // Without a body, the function throws.
            Assert.Contains("CustomExpandXmlElement == null", Assert.ThrowsAny<Exception>(() => S.Request("getFilteredModelsForPartSet")).Message);
        }

        [Fact]
        public void UpdateSubCmpRelsMovesRelationsToTheNewestChild()
        {
            using Session S = new Session();
            Dictionary<string, string> Ids = Product(S);
            string Newer = Session.Value(S.Request("updateItem", Session.Object(Ids["C-2"], CadPart, "<d><a name=\"name\">Leg model 2</a></d>")), "OBID");
            // Before C-1 is checked in, the response holds no relation. After check-in and with
            // information "-", the relation moves from C-2 A.1 to A.2.
            Assert.DoesNotContain("<r>", S.Request("updateSubCmpRels", Session.Object(Ids["C-1"], CadAssembly)));
            S.Request("checkIn", Session.Object(Ids["C-1"], CadAssembly));
            string Response = S.Request("updateSubCmpRels", Session.Object(Ids["C-1"], CadAssembly), "information=\"-\"");
            Assert.Contains("Moved relation from C-2 (A.1) to C-2 (A.2)", Response);
            Assert.Contains(Newer, Session.Values(Response, "OBID"));
            // The current generation of C-1 then holds the newer C-2 in its CAD structure.
            Assert.Contains(Newer, Session.Values(S.Request("expand", Expand("expand", Session.Value(S.Current(CadAssembly, "C-1"), "OBID"), CadAssembly,
                "/CAD Structure/Structure", "LeftToRight", "<a name=\"AdditionalInfo\">AsSaved</a>")), "OBID"));
        }

        [Fact]
        public void UpdateItemChangesARelation()
        {
            using Session S = new Session();
            Dictionary<string, string> Ids = Product(S);
            // Takes the first CAD structure relation below C-1. updateItem accepts an r element to
            // change a relation attribute.
            string Relation = Session.Values(S.Request("expand", Expand("expand", Ids["C-1"], CadAssembly, "/CAD Structure/Structure", "LeftToRight")), "OBID", "r")[0];
            string Response = S.Request("updateItem", "<r><a name=\"OBID\">" + Relation + "</a><a name=\"Class\">/CAD Structure/Structure</a><d><a name=\"pwb_catia_instance_description\">left leg</a></d></r>");
            Assert.Equal("left leg", Session.Value(Response, "pwb_catia_instance_description", "r"));
        }
    }
}
