/*
 * Checks check-in, check-out, promote, revise, delete and delNewestFileOfBusObj on a fresh
 * database per test. Parts and CAD parts are created with createItem and linked through Part CAD
 * or CAD structure relations. Each test shows how an operation on one item carries over to its
 * related document or to a new generation. Results are read from the response messages and from a
 * following query through Session.Current.
 */
using Xunit;

namespace PwbServerAddin.Tests
{
    public class LifecycleJobsTests
    {
        /// <summary>
        /// The message texts show the sub class part of these paths, e.g. Component and
        /// Mechanical/Part.
        /// </summary>
        private const string PartClass = "/Part/Component", CadClass = "/CAD/Mechanical/Part";

        [Fact]
        public void CheckInAndCheckOutOfAPartIncludeItsCadDocument()
        {
            using Session S = new Session();
            string Part = S.Create(PartClass, "P-2", "Leg");
            string Cad = S.Create(CadClass, "C-2", "Leg model");
            // The test goes on with the left OBID from the createRelation response rather than the
            // one createItem returned.
            Part = Session.Value(S.Relate("Part CAD", Part, PartClass, Cad, CadClass), "OBID", "o");
            string Response = S.Request("checkIn", Session.Object(Part, PartClass));
            Assert.Contains("Unlocked PDM object \"P-2 (Component)\".", Response);
            Assert.Contains("Unlocked PDM object \"C-2 (Mechanical/Part)\".", Response);
            // A null value means the query answer has no PwbIsCheckedOutBy attribute, so C-2 was
            // unlocked along with P-2.
            Assert.Null(Session.Value(S.Current(CadClass, "C-2"), "PwbIsCheckedOutBy"));
            Response = S.Request("checkOut", Session.Object(Part, PartClass));
            Assert.Contains("Locked PDM object \"C-2 (Mechanical/Part)\".", Response);
            // The checkOut response also carries the lock holder on its r element.
            Assert.Equal("admin", Session.Value(Response, "PwbIsCheckedOutBy", "r"));
            Assert.Equal("admin", Session.Value(S.Current(CadClass, "C-2"), "PwbIsCheckedOutBy"));
        }

        [Fact]
        public void LockingIsRefusedForRelationsAndForItemsOfAnotherUser()
        {
            using Session S = new Session();
            // A relation class is refused, and the id X is never looked at.
            Assert.Contains("<pdmMessage type=\"ERROR\">Lock/Unlock is not allowed for relations.</pdmMessage>",
                S.Request("checkOut", Session.Object("X", "Part CAD")));
            string Cad = S.Create(CadClass, "C-2", "Leg model");
            // bob is added through Import as admin, then gets his own session from S.Connect.
            S.Import("<AML><Item type='User' action='add'><login_name>bob</login_name></Item></AML>");
            // createItem left C-2 checked out to admin, so bob's checkOut fails and no lock
            // message is written.
            string Response = S.Request("checkOut", Session.Object(Cad, CadClass), "", S.Connect("bob"));
            Assert.Contains("<pdmMessage type=\"ERROR\">The item is locked by someone else.</pdmMessage>", Response);
            Assert.DoesNotContain("Locked PDM object", Response);
            // bob's checkIn leaves the lock as it is, and admin still holds it afterwards.
            S.Request("checkIn", Session.Object(Cad, CadClass), "", S.Connect("bob"));
            Assert.Equal("admin", Session.Value(S.Current(CadClass, "C-2"), "PwbIsCheckedOutBy"));
        }

        [Fact]
        public void PromoteFollowsTheConfiguredStatesAndReviseNeedsARelease()
        {
            using Session S = new Session();
            string Part = S.Create(PartClass, "P-2", "Leg");
            // Revise on a new item, still in Preliminary, is refused.
            Assert.Contains("<pdmMessage type=\"ERROR\">The application must be in a released state", S.Request("revise", Session.Object(Part, PartClass)));
            string Response = S.Request("promote", Session.Object(Part, PartClass));
            // Each promote moves one step: Preliminary to In Review, then In Review to Released. A
            // third promote is refused.
            Assert.Contains("Promoted  P-2 (Component) from life cycle state 'Preliminary' to life cycle state 'In Review'.", Response);
            Assert.Equal("In Review", Session.Value(Response, "PwbLifecycleState"));
            Assert.Equal("Released", Session.Value(S.Request("promote", Session.Object(Part, PartClass)), "PwbLifecycleState"));
            Assert.Contains("P-2 (Component) can not be promoted from life cycle state 'Released'", S.Request("promote", Session.Object(Part, PartClass)));
            Response = S.Request("revise", Session.Object(Part, PartClass));
            Assert.Contains("Revised PDM object \"P-2 (Component)\".", Response);
            // The new revision starts at B., and Current shows it back at Preliminary.
            Assert.StartsWith("B.", Session.Value(Response, "PwbVersion"));
            Assert.Equal("Preliminary", Session.Value(S.Current(PartClass, "P-2"), "PwbLifecycleState"));
        }

        [Fact]
        public void DeleteRemovesARelationAndAPartWithItsCadDocument()
        {
            using Session S = new Session();
            string Part = S.Create(PartClass, "P-2", "Leg");
            string Cad = S.Create(CadClass, "C-2", "Leg model");
            string Relation = Session.Value(S.Relate("Part CAD", Part, PartClass, Cad, CadClass), "OBID", "r");
            // One delete request holds the relation as an r element and an object that does not
            // exist. The relation is deleted, and the unknown object gives an error element.
            string Response = S.Request("delete", "<r><a name=\"OBID\">" + Relation + "</a><a name=\"Class\">Part CAD</a></r>" + Session.Object("UNKNOWN", CadClass));
            Assert.Contains("<relationToDelete>" + Relation + "</relationToDelete>", Response);
            Assert.Contains("Deleted relation \"Part CAD\"", Response);
            Assert.Contains("<pdmMessage type=\"ERROR\">", Response);
            // The part's OBID is read again from a query before the part is related anew.
            Part = Session.Value(S.Current(PartClass, "P-2"), "OBID");
            Part = Session.Value(S.Relate("Part CAD", Part, PartClass, Cad, CadClass), "OBID", "o");
            // Deleting the part also deletes the CAD document linked through Part CAD, and a query
            // finds neither afterwards.
            Response = S.Request("delete", Session.Object(Part, PartClass));
            Assert.Contains("Deleted PDM object P-2 (Component).", Response);
            Assert.Contains("Deleted PDM object C-2 (Mechanical/Part).", Response);
            Assert.DoesNotContain("could not be deleted", Response);
            Assert.Contains("NO_OBJECTS_FOUND", S.Current(CadClass, "C-2"));
            Assert.Contains("NO_OBJECTS_FOUND", S.Current(PartClass, "P-2"));
        }

        [Fact]
        public void DeletingARelationOfAVersionedObjectMakesANewGenerationWithoutIt()
        {
            using Session S = new Session();
            string Assembly = S.Create("/CAD/Mechanical/Assembly", "C-1", "Frame model");
            string Cad = S.Create(CadClass, "C-2", "Leg model");
            // The relation response carries the assembly's generation on its o element, which is
            // the baseline for the check below.
            string Created = S.Relate("/CAD Structure/Structure", Assembly, "/CAD/Mechanical/Assembly", Cad, CadClass);
            string Generation = Session.Value(Created, "generation");
            string Response = S.Request("delete", "<r><a name=\"OBID\">" + Session.Value(Created, "OBID", "r") + "</a><a name=\"Class\">/CAD Structure/Structure</a></r>");
            Assert.Contains("Deleted relation", Response);
            string Current = S.Current("/CAD/Mechanical/Assembly", "C-1");
            // Deleting the relation raises the assembly by one generation, e.g. 2 becomes 3.
            // Expanding that generation finds no CAD structure relation.
            Assert.Equal((int.Parse(Generation) + 1).ToString(), Session.Value(Current, "generation"));
            Assert.Empty(Session.Values(S.Request("expand", Session.Object(Session.Value(Current, "OBID"), "/CAD/Mechanical/Assembly",
                "<r><a name=\"Class\">/CAD Structure/Structure</a><a name=\"Relationship\">LeftToRight</a></r>")), "OBID", "r"));
        }

        [Fact]
        public void DelNewestFileMakesThePreviousGenerationCurrent()
        {
            using Session S = new Session();
            string Cad = S.Create(CadClass, "C-3", "Top model");
            // The update makes a second generation, and Newest is its OBID.
            string Newest = Session.Value(S.Request("updateItem", Session.Object(Cad, CadClass, "<d><a name=\"name\">Top model 2</a></d>")), "OBID");
            // The newest generation is deleted together with an unknown object, which gives an
            // error element.
            string Response = S.Request("delNewestFileOfBusObj", Session.Object(Newest, CadClass) + Session.Object("UNKNOWN", CadClass));
            Assert.Contains("<objectToDelete>" + Newest + "</objectToDelete>", Response);
            Assert.Contains("<return>DELETED_NEWEST_VERSION_OF_FILE</return>", Response);
            Assert.Contains("<pdmMessage type=\"ERROR\">", Response);
            // After the delete, the current C-3 is the first generation again, with its first
            // name.
            string Current = S.Current(CadClass, "C-3");
            Assert.Equal(Cad, Session.Value(Current, "OBID"));
            Assert.Equal("Top model", Session.Value(Current, "name"));
        }
    }
}
