/*
 * Tests synchronizePart, synchronizeSubParts and updatePdmFileData, which take CATIA product data
 * as XML and create, link, update or remove PDM items and relations. Private helpers build the
 * request pieces. Matrix makes the sixteen transformation values, SyncRequest a main node for a
 * part and its CAD assembly, Existing a node that is or is not yet in PDM, and Child an auxiliary
 * node with its instance. Each test checks the response, then reads the resulting state back
 * through Session.Current and expand.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace PwbServerAddin.Tests
{
    public class SyncJobsTests
    {
        /// <summary>
        /// Builds a transformation with an identity rotation and the given translation. Index i
        /// maps to row i/4+1 and column i%4+1, so for Matrix("10 20 30") indices 12 to 14 give
        /// CatiaMatrix41 to 43 as 10, 20 and 30, and CatiaMatrix44 is 1.
        /// </summary>
        private static string Matrix(string Translation)
        {
            string[] Values = ("1 0 0 0 0 1 0 0 0 0 1 0 " + Translation + " 1").Split(' ');
            string Result = "<catiaMatrix>";
            for (int i = 0; i < 16; i++)
                Result += "<a name=\"CatiaMatrix" + (i / 4 + 1) + (i % 4 + 1) + "\">" + Values[i] + "</a>";
            return Result + "</catiaMatrix>";
        }

        /// <summary>
        /// A request for one BOM part numbered Number plus its CAD assembly file, with
        /// CatiaNomenclature Bracket and the user property pwb_material set to Steel. PartStatus
        /// fills pdmStatus of the part node, so a test can pass a value that is not accepted.
        /// </summary>
        private static string SyncRequest(string Number, string PartStatus = "NOT_IN_PDM")
        {
            return "<partNumber>" + Number + "</partNumber><mainPsnNodeForSync isBom=\"true\"><psnNode modified=\"true\"><catiaProperties>" +
                "<a name=\"CatiaPartNumber\">" + Number + "</a><a name=\"CatiaNomenclature\">Bracket</a><a name=\"CatiaFileName\">" + Number + ".CATProduct</a>" +
                "<a name=\"CatiaUDPNames\">{pwb_material}</a><a name=\"CatiaUDPDisplayNames\">{Material}</a><a name=\"CatiaUDPValues\">{Steel}</a></catiaProperties></psnNode>" +
                "<partPdmNodeForSync pdmClass=\"/Part/Assembly\" pdmStatus=\"" + PartStatus + "\"/><filePdmNodeForSync pdmClass=\"/CAD/Mechanical/Assembly\" pdmStatus=\"NOT_IN_PDM\"/>" +
                "</mainPsnNodeForSync><auxPsnNodesForSync/><auxDrwNodesForSync/>";
        }

        [Fact]
        public void SynchronizePartCreatesThePartItsDocumentAndTheirRelation()
        {
            using Session S = new Session();
            string Response = S.Request("synchronizePart", SyncRequest("S-1"));
            Assert.Contains("<transactionStatus>SUCCEEDED</transactionStatus>", Response);
            // The first two o elements are the part and its CAD document, and the one relation is
            // Part CAD.
            Assert.Equal(new[] { "/Part/Assembly", "/CAD/Mechanical/Assembly" }, Session.Values(Response, "Class").GetRange(0, 2));
            Assert.Equal("Part CAD", Session.Value(Response, "Class", "r"));
            string Part = S.Current("/Part/Assembly", "S-1");
            // CatiaNomenclature became name, and the braced user property became pwb_material.
            Assert.Equal("Bracket", Session.Value(Part, "name"));
            Assert.Equal("Steel", Session.Value(Part, "pwb_material"));
            Assert.Equal(new[] { "S-1" }, Session.Values(S.Request("expand", Session.Object(Session.Value(Part, "OBID"), "/Part/Assembly",
                "<r><a name=\"Class\">Part CAD</a><a name=\"Relationship\">LeftToRight</a></r>")), "item_number").GetRange(0, 1));
            // A second run as a standard part without a file node returns the existing S-1 instead
            // of a new part, so the OBID is the same.
            Response = S.Request("synchronizePart", SyncRequest("S-1").Replace("isBom=\"true\"", "isBom=\"true\" isStandardPart=\"true\"")
                .Replace("<filePdmNodeForSync pdmClass=\"/CAD/Mechanical/Assembly\" pdmStatus=\"NOT_IN_PDM\"/>", ""));
            Assert.Contains("<transactionStatus>SUCCEEDED</transactionStatus>", Response);
            Assert.Equal(Session.Value(Part, "OBID"), Session.Value(Response, "OBID"));
        }

        [Fact]
        public void SynchronizePartStopsOnCancelAndOnAnInvalidStatus()
        {
            using Session S = new Session();
            // A dialogFromUser element with TRANSACTION_CANCELLED stops the run, and no part is
            // created.
            string Response = S.Request("synchronizePart", "<dialogFromUser pdmInfo=\"TRANSACTION_CANCELLED\"/>" + SyncRequest("S-1"));
            Assert.Contains("<transactionStatus>CANCELLED_BY_USER</transactionStatus>", Response);
            Assert.Contains("NO_OBJECTS_FOUND", S.Current("/Part/Assembly", "S-1"));
            // A pdmStatus of NEW is not accepted, and the host throws.
            Assert.Contains("has invalid value 'NEW'", Assert.ThrowsAny<Exception>(() => S.Request("synchronizePart", SyncRequest("S-1", "NEW"))).Message);
        }

        /// <summary>
        /// With no Id the node is NOT_IN_PDM. With an Id it is EXISTING and names the item by class
        /// and OBID.
        /// </summary>
        private static string Existing(string Tag, string Class, string Id)
        {
            return Id == null ? "<" + Tag + " pdmClass=\"" + Class + "\" pdmStatus=\"NOT_IN_PDM\"/>" : "<" + Tag + " pdmClass=\"" + Class +
                "\" pdmStatus=\"EXISTING\"><pdmNode><a name=\"Class\">" + Class + "</a><a name=\"OBID\">" + Id + "</a></pdmNode></" + Tag + ">";
        }

        /// <summary>
        /// The file name is the part of Instance before its first dot, e.g. C-1.2 gives
        /// C-1.CATPart. File "" leaves out the file node, null asks for a new one, and an id points
        /// at an existing file. Relation works the same way for the structure relation. The matrix
        /// values go straight into the instance's catiaProperties.
        /// </summary>
        private static string Child(string Number, string Instance, string Translation, string File = null, string Relation = null)
        {
            return "<auxPsnNodeForSync><psnNode><catiaProperties><a name=\"CatiaPartNumber\">" + Number + "</a><a name=\"CatiaFileName\">" + Instance.Split('.')[0] +
                ".CATPart</a></catiaProperties></psnNode>" + (File == "" ? "" : Existing("filePdmNodeForSync", "/CAD/Mechanical/Part", File)) +
                Existing("structRelPdmNodeForSync", "/CAD Structure/Structure", Relation) + "<psnInstanceInformation><catiaProperties><a name=\"CatiaInstanceName\">" +
                Instance + "</a>" + Matrix(Translation).Replace("<catiaMatrix>", "").Replace("</catiaMatrix>", "") + "</catiaProperties></psnInstanceInformation></auxPsnNodeForSync>";
        }

        [Fact]
        public void SynchronizePartWithoutBomStructureLinksChildDocumentsAndRemovesDeletedOnes()
        {
            using Session S = new Session();
            // Switches PwbConfigurationItemName to a new configuration, NoBom, whose
            // UseBomPartStructure is false, before the first run.
            S.Import("<AML><Item type='Variable' action='merge' id='PWB00000000000000000000000000V01'><name>PwbConfigurationItemName</name><value>NoBom</value></Item>" +
                "<Item type='PwbConfiguration' action='add'><pwb_name>NoBom</pwb_name><Relationships><Item type='PwbConfigurationToSetting' action='add'><related_id>" +
                "<Item type='PwbSetting' action='add'><pwb_name>UseBomPartStructure</pwb_name><pwb_value>false</pwb_value></Item></related_id></Item></Relationships></Item></AML>");
            string Main = "<partNumber>P-1</partNumber><mainPsnNodeForSync><psnNode><catiaProperties><a name=\"CatiaPartNumber\">P-1</a>" +
                "<a name=\"CatiaFileName\">P-1.CATProduct</a></catiaProperties></psnNode>";
            // Three new instances: C-1 twice, at x 10 and x 20, and D-1 once, at y 5.
            string Response = S.Request("synchronizePart", Main + Existing("filePdmNodeForSync", "/CAD/Mechanical/Assembly", null) + "</mainPsnNodeForSync><auxPsnNodesForSync>" +
                Child("C-1", "C-1.1", "10 0 0") + Child("C-1", "C-1.2", "20 0 0") + Child("D-1", "D-1.1", "0 5 0") + "</auxPsnNodesForSync><auxDrwNodesForSync/>");
            // C-1 appears once although it has two instances. Files holds the o element OBIDs in
            // the order P-1, C-1, D-1.
            Assert.Equal(new[] { "P-1", "C-1", "D-1" }, Session.Values(Response, "item_number"));
            // In response order, Relations belong to C-1.1, C-1.2 and D-1.1, as the later requests
            // use them.
            List<string> Files = Session.Values(Response, "OBID"), Relations = Session.Values(Response, "OBID", "r");
            // The second run lists C-1.1 as existing, leaves out C-1.2, and gives D-1.1 the part
            // number DELETED, which deletes that relation.
            Response = S.Request("synchronizePart", Main + Existing("filePdmNodeForSync", "/CAD/Mechanical/Assembly", Files[0]) + "</mainPsnNodeForSync><auxPsnNodesForSync>" +
                Child("C-1", "C-1.1", "10 0 0", Files[1], Relations[0]) + Child("DELETED", "D-1.1", "0 5 0", Files[2], Relations[2]) + "</auxPsnNodesForSync><auxDrwNodesForSync/>");
            Assert.Contains("<relationToDelete>" + Relations[2] + "</relationToDelete>", Response);
            string Expanded = S.Request("expand", Session.Object(Session.Value(S.Current("/CAD/Mechanical/Assembly", "P-1"), "OBID"), "/CAD/Mechanical/Assembly",
                "<r><a name=\"Class\">/CAD Structure/Structure</a><a name=\"Relationship\">LeftToRight</a><a name=\"AdditionalInfo\">AsSaved</a></r>"));
            // C-1.2 is still related after a run that left it out, and only the DELETED node
            // removed a relation. Each matrix comes back as sixteen values in one string, with the
            // translation as the thirteenth to fifteenth.
            Assert.Equal(new[] { "C-1.1", "C-1.2" }, Session.Values(Expanded, "pwb_catia_instance_name", "r"));
            Assert.Equal(new[] { "1 0 0 0 0 1 0 0 0 0 1 0 10 0 0 1", "1 0 0 0 0 1 0 0 0 0 1 0 20 0 0 1" }, Session.Values(Expanded, "pwb_transformation_matrix", "r"));
            // The third run starts from the assembly's current OBID and removes C-1.2 without a
            // file node.
            Response = S.Request("synchronizePart", Main + Existing("filePdmNodeForSync", "/CAD/Mechanical/Assembly", Session.Value(S.Current("/CAD/Mechanical/Assembly", "P-1"), "OBID")) +
                "</mainPsnNodeForSync><auxPsnNodesForSync>" + Child("DELETED", "C-1.2", "20 0 0", "", Relations[1]) + "</auxPsnNodesForSync><auxDrwNodesForSync/>");
            Assert.Contains("<relationToDelete>" + Relations[1] + "</relationToDelete>", Response);
        }

        [Fact]
        public void SynchronizeSubPartsAddsAndRemovesInstances()
        {
            using Session S = new Session();
            string Parent = S.Create("/Part/Assembly", "A-1", "Rack"), Rod = S.Create("/Part/Component", "B-1", "Rod"), Disc = S.Create("/Part/Component", "D-1", "Disc");
            string Children = "";
            // A-1.1 and A-1.2 are both instances of the rod, and B-1.1 is an instance of the disc.
            foreach (KeyValuePair<string, string> Instance in new Dictionary<string, string> { { "A-1.1", Rod }, { "A-1.2", Rod }, { "B-1.1", Disc } })
                Children += "<o action=\"create\">" + Session.Object(Instance.Value, "/Part/Component").Substring(3).Replace("</o>", "") +
                    "<catiaProperties><a name=\"CatiaInstanceName\">" + Instance.Key + "</a></catiaProperties>" + Matrix("10 20 30") + "</o>";
            string Response = S.Request("synchronizeSubParts", Session.Object(Parent, "/Part/Assembly") + "<children>" + Children + "</children>");
            // Instances of the same child share one Part BOM. The rod's relation lists both names
            // with quantity 2, and the disc's lists one name with quantity 1.
            Assert.Equal(new[] { "{A-1.1}{A-1.2}", "{B-1.1}" }, Session.Values(Response, "CatiaInstanceNames", "r"));
            Assert.Equal(new[] { "2", "1" }, Session.Values(Response, "quantity", "r"));
            List<string> Relations = Session.Values(Response, "OBID", "r");
            string Deletes = "<r action=\"delete\"><a name=\"OBID\">" + Relations[0] + "</a><a name=\"Class\">Part BOM</a><catiaProperties><a name=\"CatiaInstanceNames\">{A-1.2}</a></catiaProperties></r>" +
                "<r action=\"delete\"><a name=\"OBID\">" + Relations[1] + "</a><a name=\"Class\">Part BOM</a><catiaProperties><a name=\"CatiaInstanceNames\">{B-1.1}</a></catiaProperties></r>" +
                "<r action=\"delete\"><a name=\"OBID\">GONE</a><a name=\"Class\">Part BOM</a><catiaProperties><a name=\"CatiaInstanceNames\">{X.1}</a></catiaProperties></r>";
            // Removing A-1.2 leaves quantity 1 on the rod's relation, and removing B-1.1 leaves 0
            // on the disc's. A relation GONE that does not exist goes along too. The request
            // starts from the parent OBID in the previous response.
            Response = S.Request("synchronizeSubParts", Session.Object(Session.Value(Response, "OBID"), "/Part/Assembly") + "<children>" + Deletes + "</children>");
            Assert.Contains("updated quantity to '1'", Response);
            Assert.Contains("updated quantity to '0'", Response);
            string Expanded = S.Request("expand", Session.Object(Session.Value(S.Current("/Part/Assembly", "A-1"), "OBID"), "/Part/Assembly",
                "<r><a name=\"Class\">Part BOM</a><a name=\"Relationship\">LeftToRight</a></r>"));
            // Afterwards the expand lists only the rod's relation, with {A-1.1}, and not the
            // disc's.
            Assert.Equal(new[] { "{A-1.1}" }, Session.Values(Expanded, "CatiaInstanceNames", "r"));
            Assert.Equal(new[] { "1" }, Session.Values(Expanded, "quantity", "r"));
        }

        [Fact]
        public void UpdatePdmFileDataWritesMappedAttributesAndMatrices()
        {
            using Session S = new Session();
            string Parent = S.Create("/Part/Assembly", "A-1", "Rack"), Rod = S.Create("/Part/Component", "B-1", "Rod");
            string Relation = Session.Value(S.Relate("Part BOM", Parent, "/Part/Assembly", Rod, "/Part/Component", "<d><a name=\"quantity\">1</a></d>"), "OBID", "r");
            // The part gets name from CatiaNomenclature and pwb_material from the user properties,
            // and the relation gets its instance and a matrix. Matrix("{5} {6} {7}") already
            // braces the translation, and the Replace calls brace the rest, so CatiaMatrix11
            // becomes {1} and CatiaMatrix12 becomes {0}.
            string Response = S.Request("updatePdmFileData", Session.Object(Rod, "/Part/Component",
                "<catiaProperties><a name=\"CatiaNomenclature\">Rod B</a><a name=\"CatiaUDPNames\">{pwb_material}</a><a name=\"CatiaUDPValues\">{Alu}</a></catiaProperties>") +
                "<r><a name=\"OBID\">" + Relation + "</a><a name=\"Class\">Part BOM</a><catiaProperties><a name=\"CatiaInstanceNames\">{B-1.1}</a></catiaProperties>" +
                Matrix("{5} {6} {7}").Replace(">1<", ">{1}<").Replace(">0<", ">{0}<") + "</r>");
            Assert.Contains("Updated instance 'B-1.1' in BOM part-to-part relation.", Response);
            string Part = S.Current("/Part/Component", "B-1");
            Assert.Equal("Rod B", Session.Value(Part, "name"));
            Assert.Equal("Alu", Session.Value(Part, "pwb_material"));
            // One property name with two values fails with array lengths not equal.
            Assert.Contains("array lengths not equal", Assert.ThrowsAny<Exception>(() => S.Request("updatePdmFileData", Session.Object(Rod, "/Part/Component",
                "<catiaProperties><a name=\"CatiaUDPNames\">{pwb_material}</a><a name=\"CatiaUDPValues\">{Alu}{x}</a></catiaProperties>"))).Message);
            // The same catiaProperties go to a CAD document and to the part.
            string Cad = S.Create("/CAD/Mechanical/Part", "C-1", "Rod model"), Both = "<catiaProperties><a name=\"CatiaNomenclature\">Rod C</a><a name=\"CatiaDefinition\">Round</a></catiaProperties>";
            Response = S.Request("updatePdmFileData", Session.Object(Cad, "/CAD/Mechanical/Part", Both) + Session.Object(Session.Value(Part, "OBID"), "/Part/Component", Both));
            // The response carries description Round, taken from CatiaDefinition, and the part's
            // name becomes Rod C.
            Assert.Equal(new[] { "Round", "Rod C" }, new[] { Session.Value(Response, "description"), Session.Value(S.Current("/Part/Component", "B-1"), "name") });
        }

        [Fact]
        public void UpdatePdmFileDataAfterUploadOfARevisedItemAsksForNoNewVersion()
        {
            using Session S = new Session();
            string Cad = S.Create("/CAD/Mechanical/Part", "C-1", "Rod model");
            // Two promotes release C-1 and revise makes a new revision, so Cad now names the older
            // one.
            foreach (string Function in new[] { "promote", "promote", "revise" })
                S.Request(Function, Session.Object(Cad, "/CAD/Mechanical/Part"));
            // The opening tag is replaced by one with PwbCreateNewVersion true, and the function
            // gets information UpdateAfterFileUpload.
            string Response = S.Request("updatePdmFileData", "<o PwbCreateNewVersion=\"true\">" + Session.Object(Cad, "/CAD/Mechanical/Part").Substring(3), "information=\"UpdateAfterFileUpload\"");
            Assert.Contains("A new revision of the item \"C-1\" exists.", Response);
            // Because a newer revision exists, the response sets PwbCreateNewVersion to False.
            Assert.Equal("False", Session.Value(Response, "PwbCreateNewVersion"));
        }
    }
}
