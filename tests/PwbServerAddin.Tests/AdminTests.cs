/*
 * Checks that a user is reported as a standard-part admin when their alias identity belongs,
 * directly or through a nested group, to the identity the LibAdmin setting names. The test imports
 * fixture AML into a Session, adds Member links, then connects as each user and reads the
 * session-information flag.
 */
using Xunit;

namespace PwbServerAddin.Tests
{
    public class AdminTests
    {
        /// <summary>
        /// Creates two identities with fixed ids, a LibAdmin setting naming Library Admins by name,
        /// and users bob, with a fixed identity id, and eve, with a generated one.
        /// </summary>
        private const string Setup =
            "<AML><Item type='Identity' action='add' id='I0000000000000000000000000000LIB'><name>Library Admins</name></Item>" +
            "<Item type='Identity' action='add' id='I0000000000000000000000000000GRP'><name>Designers</name></Item>" +
            "<Item type='PwbConfigurationToSetting' action='add'><source_id>PWB00000000000000000000000000C01</source_id>" +
            "<related_id><Item type='PwbSetting' action='add'><pwb_name>LibAdmin</pwb_name><pwb_value>Library Admins</pwb_value></Item></related_id></Item>" +
            "<Item type='User' action='add'><login_name>bob</login_name><Relationships><Item type='Alias' action='add'>" +
            "<related_id><Item type='Identity' action='add' id='I0000000000000000000000000000BOB'><name>bob</name></Item></related_id></Item></Relationships></Item>" +
            "<Item type='User' action='add'><login_name>eve</login_name><Relationships><Item type='Alias' action='add'>" +
            "<related_id><Item type='Identity' action='add'><name>eve</name></Item></related_id></Item></Relationships></Item></AML>";

        private static string Member(string Group, string Identity)
        {
            return "<AML><Item type='Member' action='add'><source_id>" + Group + "</source_id><related_id>" + Identity + "</related_id></Item></AML>";
        }

        private static string IsAdmin(Session S, string LoginName)
        {
            // Connects as the login and returns the UserIsStandardPartAdmin field as text,
            // compared against "true" or "false".
            return Session.Value(S.Request("getPwbSessionInformation", "", "", S.Connect(LoginName)), "UserIsStandardPartAdmin");
        }

        [Fact]
        public void MembersOfTheLibAdminIdentityAreStandardPartAdmins()
        {
            using Session S = new Session();
            S.Import(Setup);
            S.Import(Member("I0000000000000000000000000000LIB", "I0000000000000000000000000000GRP"));
            // Bob now reaches Library Admins through Designers, while eve belongs to neither.
            S.Import(Member("I0000000000000000000000000000GRP", "I0000000000000000000000000000BOB"));
            Assert.Equal("false", IsAdmin(S, "admin"));
            Assert.Equal("true", IsAdmin(S, "bob"));
            Assert.Equal("false", IsAdmin(S, "eve"));
            // Action get looks up admin's existing identity by name instead of adding one.
            S.Import("<AML><Item type='Member' action='add'><source_id>I0000000000000000000000000000LIB</source_id><related_id><Item type='Identity' action='get'><name>admin</name></Item></related_id></Item></AML>");
            Assert.Equal("true", IsAdmin(S, "admin"));
        }
    }
}
