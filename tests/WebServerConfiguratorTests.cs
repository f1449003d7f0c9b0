/*
 * Drives WebServerConfigurator through HostCmdExecuter, with the netsh commands expected as lines
 * in the file named by NETSH_RECORD. HostFolders puts stubs/bin first on PATH and gives each test
 * a fresh root. Each test compares those recorded lines with the deletions and binding it expects.
 */
using System;
using System.Collections;
using System.IO;
using Fennotra.WebserverSetup.Shared.Services;
using Fennotra.WebserverSetup.Shared.Services.Log;
using Xunit;

namespace Fennotra.WebserverSetup.Shared.Tests
{
    [Collection(HostFolders.Name)]
    public class WebServerConfiguratorTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own root folder and
        /// record file.
        /// </summary>
        private readonly HostFolders _folders = new HostFolders();
        private readonly string _record;
        private readonly WebServerConfigurator _configurator;

        public WebServerConfiguratorTests()
        {
            _record = Path.Combine(_folders.Root, "netsh.record");
            Environment.SetEnvironmentVariable("NETSH_RECORD", _record);
            // Command output goes to netsh.log in the root, while the configurator's own log is
            // created with a null path.
            _configurator = new WebServerConfigurator(new HostCmdExecuter(LogFactory.Create(Path.Combine(_folders.Root, "netsh.log"))), LogFactory.Create(null));
        }

        [Fact]
        public void ConfigureReservesTheUrlsAndBindsTheCertificate()
        {
            var thumbprint = _folders.AddCertificate("urlacl", out var commonName).Thumbprint;
            // The name carries a leading space, yet the binding must still use this certificate's
            // thumbprint.
            var srvData = new Hashtable { ["HttpPort"] = "8080", ["HTTPSPort"] = "8443", ["Certificate"] = " " + commonName };

            _configurator.Configure(srvData, () => { });

            var lines = File.ReadAllLines(_record);
            // The old SSL binding and both URL reservations are deleted first, and the SSL binding
            // is added last, making four lines.
            Assert.Equal(4, lines.Length);
            Assert.Equal("http del sslcert ipport=0.0.0.0:8443", lines[0]);
            Assert.Equal("http del urlacl url=https://+:8443/", lines[1]);
            Assert.Equal("http del urlacl url=http://+:8080/", lines[2]);
            // Only the start of the appid value is checked, up to its opening brace.
            Assert.StartsWith($"http add sslcert ipport=0.0.0.0:8443 certhash={thumbprint} appid={{", lines[3]);
        }

        [Fact]
        public void ConfigureWithoutHttpsPortReservesHttpOnly()
        {
            _configurator.Configure(new Hashtable { ["HttpPort"] = "8080" }, () => { });

            // With no HTTPSPort, only the HTTP reservation is deleted and nothing is bound.
            Assert.Equal(new[] { "http del urlacl url=http://+:8080/" }, File.ReadAllLines(_record));
        }

        [Fact]
        public void PortsWithLettersAreLeftOut()
        {
            // "80a" is not all digits, so neither call may issue a command for it, while 8443 is
            // still handled.
            _configurator.DeleteUrlAcl(new Hashtable { ["HttpPort"] = "80a", ["HTTPSPort"] = "8443" }, () => { });
            _configurator.Configure(new Hashtable { ["HttpPort"] = "80a", ["HTTPSPort"] = "8443", ["Certificate"] = "unknown.fennotra.local" }, () => { });

            var lines = File.ReadAllLines(_record);
            Assert.Equal("http del urlacl url=https://+:8443/", lines[0]);
            // The unknown certificate name means no SSL binding may be added.
            Assert.DoesNotContain(lines, t => t.Contains("80a") || t.Contains("add sslcert"));
        }
    }
}
