/*
 * Tests HostAccountInfoService against the WebApi helper, which serves account profiles and
 * records every request in Received. Each service is built by Create with its own log file, so a
 * test can read back the log text. The tests cover profile lookup (sync and async), admin
 * notification, and saving a Windows credential, including what happens when no server is running.
 */
using System.IO;
using System.Linq;
using Fennotra.WebserverSetup.Shared.Services;
using Fennotra.WebserverSetup.Shared.Services.Log;
using Xunit;

namespace Fennotra.WebserverSetup.Shared.Tests
{
    /// <summary>
    /// xUnit runs tests that share a collection one at a time, so these never overlap with other
    /// users of the WebApi helper.
    /// </summary>
    [Collection(WebApi.Name)]
    public class HostAccountInfoServiceTests
    {
        /// <summary>
        /// Each call gets a new folder and log file, which keeps log asserts from seeing other
        /// services' output.
        /// </summary>
        private static HostAccountInfoService Create(string accountCode, out ILog log)
        {
            log = LogFactory.Create(Path.Combine(StubProcess.NewFolder(), "account.log"));
            return new HostAccountInfoService(VariableName.ENV_VARIABLE, accountCode, log);
        }

        [Fact]
        public void ProfilesOfTwoAccountsComeBackSortedByName()
        {
            using (var webApi = new WebApi())
            {
                // Profiles are served as JSON files keyed by account code under accounts/.
                webApi.AddFile("accounts/ACME01.json", "{\"SMTPServer\": \"mail.acme\", \"CompanyName\": \"Acme\", \"HTTPPort\": \"8080\"}");
                webApi.AddFile("accounts/BETA02.json", "{\"CompanyName\": \"Beta\", \"AccountLocked\": \"false\"}");

                var first = Create("ACME01", out _).GetProfileByAccountCode();
                var second = Create("BETA02", out _).GetProfileByAccountCodeAsync().Result;

                // Keys come back sorted by name whatever their order in the file, e.g.
                // CompanyName, HTTPPort, SMTPServer.
                Assert.Equal(new[] { "CompanyName", "HTTPPort", "SMTPServer" }, first.Keys.ToArray());
                Assert.Equal("mail.acme", first["SMTPServer"]);
                Assert.Equal(new[] { "AccountLocked", "CompanyName" }, second.Keys.ToArray());
                Assert.Equal("Beta", second["CompanyName"]);
                // The account code goes in the JSON request body.
                Assert.Contains("\"AccountCode\": \"BETA02\"", webApi.Received);
            }
        }

        [Fact]
        public void UnknownAccountReturnsNullAndLogsWhy()
        {
            using (new WebApi())
            {
                var service = Create("NOBODY", out var log);

                // An unknown account makes both the sync and async lookups return null instead of
                // throwing.
                Assert.Null(service.GetProfileByAccountCode());
                Assert.Null(service.GetProfileByAccountCodeAsync().Result);
                Assert.Contains("Could not get Account Info : ", File.ReadAllText(log.LogFileName));
            }
        }

        [Fact]
        public void NotifyAdminSendsTheSubjectAndTheNonEmptyAddresses()
        {
            using (var webApi = new WebApi())
            {
                // The empty entry in the address list is dropped before sending.
                Create("ACME01", out _).NotifyAdmin("Server down", new[] { "admin@acme.example", "", "ops@acme.example" }).Wait();

                var received = webApi.Received;
                Assert.Contains("/messages/mailnotifying/jonasapps", received);
                Assert.Contains("\"Subject\": \"Server down\"", received);
                Assert.Contains("\"SendToList\": [\"admin@acme.example\", \"ops@acme.example\"]", received);
                // The account is sent as the MD5 hash of its code, not as plain text.
                Assert.Contains("\"HYBRID_SYNC_ACCOUNT\": \"" + Utilities.Utilities.Md5GenerateHash("ACME01") + "\"", received);
            }
        }

        [Fact]
        public void SaveWindowsCredentialSendsTheAccountAndFailsWithoutTheServer()
        {
            HostAccountInfoService service;
            using (var webApi = new WebApi())
            {
                service = Create("ACME01", out _);

                Assert.True(service.SaveWindowsCredentialAsync(@"ACME\svc-web", "key-123"));

                var received = webApi.Received;
                Assert.Contains("/customer/service", received);
                // The backslash in the account name appears escaped in the JSON body.
                Assert.Contains("\"UserName\": \"ACME\\\\svc-web\"", received);
                Assert.Contains("\"ServiceName\": \"FennotraWebServer\"", received);
                Assert.Contains("\"SecurityKey\": \"key-123\"", received);
            }

            // The WebApi was disposed above, so this call has no server to reach, returns false
            // and logs the failure.
            var stopped = Create("ACME01", out var log);
            Assert.False(stopped.SaveWindowsCredentialAsync("svc-web", "key-123"));
            Assert.Contains("Could not send windows account credential", File.ReadAllText(log.LogFileName));
        }
    }
}
