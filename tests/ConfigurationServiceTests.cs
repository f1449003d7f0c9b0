using System.Collections;
using System.IO;
using Fennotra.WebserverSetup.Shared.Services;
using Fennotra.WebserverSetup.Shared.Services.Log;
using Xunit;

namespace Fennotra.WebserverSetup.Shared.Tests
{
    /// <summary>
    /// Tests in this collection share the fixed file at ServiceDataCfg.Path, and xUnit runs a
    /// collection's tests one after another.
    /// </summary>
    [Collection(ServiceDataCfg.Name)]
    public class ConfigurationServiceTests
    {
        [Fact]
        public void SavedConfigurationIsEncryptedOnDiskAndDecryptedWhenLoaded()
        {
            var log = LogFactory.Create(Path.Combine(StubProcess.NewFolder(), "test.log"));
            var service = new ConfigurationService(new HostingSystem(), new FileOperation(), new UserAccountService(log));
            var data = new Hashtable
            {
                ["AccountCode"] = "ACME01",
                ["DBServer"] = "127.0.0.1,1433",
                ["DBName"] = "FennotraData",
                ["DBUserName"] = "sa",
                ["DBPassword"] = "db-secret",
                ["DomainUserPwd"] = "domain-secret",
                ["FennotraAppSqlPassword"] = "app-secret",
                ["DBDefaultCredentials"] = "false",
                ["DefaultDMSCredentials"] = "false"
            };

            Assert.True(service.SaveServiceDataConfig(data, ServiceDataCfg.Path));

            var onDisk = File.ReadAllText(ServiceDataCfg.Path);
            // No password may reach the file in plain text, yet loading must return the original
            // values.
            Assert.DoesNotContain("secret", onDisk);
            Assert.Contains("DBPassword=***", onDisk);
            var configuration = service.GetConfiguration();
            Assert.Equal("127.0.0.1,1433", configuration.DBServer);
            Assert.Equal("FennotraData", configuration.DBName);
            Assert.Equal("db-secret", configuration.DBPassword);
            Assert.Equal("app-secret", configuration.DBFennotraAppPassword);
            // UserAccountLock was never saved, so "false" here is the default supplied on load.
            Assert.Equal("false", configuration["UserAccountLock"]);
            var svrData = service.GetSvrData(ServiceDataCfg.Path);
            Assert.Equal("domain-secret", svrData["DomainUserPwd"]);
            Assert.Equal("ACME01", svrData["AccountCode"]);
        }

        [Fact]
        public void DefaultCredentialsReplaceTheSavedDatabaseLogin()
        {
            var service = new ConfigurationService(new HostingSystem(), new FileOperation(), new UserAccountService(LogFactory.Create(null)));
            // With DBDefaultCredentials=true the saved login "sa" is replaced by the built-in one,
            // while other keys such as UserAccountLock still come from the file.
            ServiceDataCfg.Write("DBUserName=sa", "DBPassword=x", "DomainUserPwd=", "FennotraAppSqlPassword=", "DBDefaultCredentials=true", "UserAccountLock=true");

            var configuration = service.GetConfiguration();

            Assert.Equal("datamart", configuration.DBUserName);
            Assert.Equal("true", configuration["UserAccountLock"]);
        }
    }
}
