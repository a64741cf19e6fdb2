/*
 * Checks the session functions login, logout and getPwbSessionInformation, the error for an
 * unknown function, and the optional server log, each on a fresh database through Session.
 */
using System;
using System.IO;
using Xunit;

namespace PwbServerAddin.Tests
{
    public class SessionTests
    {
        [Fact]
        public void LoginSucceeds()
        {
            using Session S = new Session();
            // The whole login response is compared as one string.
            Assert.Equal("<login system=\"Aras\"><status success=\"true\" /></login>", S.Request("login"));
        }

        [Fact]
        public void LogoutSucceeds()
        {
            using Session S = new Session();
            string Response = S.Request("logout");
            Assert.Contains("<status success=\"true\" />", Response);
            Assert.Contains("Logout from Aras Innovator successful.", Response);
        }

        [Fact]
        public void SessionInformationShowsTheConfiguration()
        {
            using Session S = new Session();
            string Response = S.Request("getPwbSessionInformation");
            Assert.Contains("<a name=\"PdmPartClass\">Part</a>", Response);
            Assert.Contains("<a name=\"CatiaNomenclature\">name||Part</a>", Response);
            Assert.Contains("<a name=\"CatiaUDPNames\">pwb_material</a>", Response);
            Assert.Contains("<a name=\"UserIsStandardPartAdmin\">false</a>", Response);
            // Adds a UseBomPartStructure setting of False under the given source_id. The reported
            // value is still true afterwards.
            S.Import("<AML><Item type='PwbConfigurationToSetting' action='add'><source_id>PWB00000000000000000000000000C01</source_id><related_id>" +
                "<Item type='PwbSetting' action='add'><pwb_name>UseBomPartStructure</pwb_name><pwb_value>False</pwb_value></Item></related_id></Item></AML>");
            Assert.Contains("<a name=\"UseBomPartStructure\">true</a>", S.Request("getPwbSessionInformation"));
            // Pointing PwbConfigurationItemName at a name with no configuration makes the function
            // throw, with that name in brackets.
            S.Import("<AML><Item type='Variable' action='merge' id='PWB00000000000000000000000000V01'><name>PwbConfigurationItemName</name><value>Missing</value></Item></AML>");
            Assert.Equal("There is no configuration item (PwbConfiguration) with name: [Missing].", Assert.ThrowsAny<Exception>(() => S.Request("getPwbSessionInformation")).Message);
        }

        [Fact]
        public void UnknownFunctionFails()
        {
            using Session S = new Session();
            // The host throws for a function it does not know.
            Exception Ex = Assert.ThrowsAny<Exception>(() => S.Request("foo"));
            Assert.Contains("unknown function 'foo'", Ex.Message);
        }

        [Fact]
        public void ServerLogIsWrittenWhenTheVariableIsSet()
        {
            using Session S = new Session();
            string Folder = Directory.CreateTempSubdirectory().FullName;
            // Setting PwbServerLogDir to a temporary folder makes the next request write a log
            // there, named after the login, here admin.
            S.Import("<AML><Item type='Variable' action='add'><name>PwbServerLogDir</name><value>" + Folder + "</value></Item></AML>");
            S.Request("login");
            string Log = File.ReadAllText(Path.Combine(Folder, "PwbServerLog_admin.txt"));
            Assert.Contains("FunctionName:'login'", Log);
        }
    }
}
