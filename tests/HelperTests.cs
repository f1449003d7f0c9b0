/*
 * Tests small helpers: account hashing, e-mail address checks, value and enum parsing, folder-name
 * lookup, JSON formatting, configuration round trips, account-name splitting, file operations and
 * directory access grants. Each test is self-contained. The file and access tests work in a new
 * folder from StubProcess.NewFolder.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using Fennotra.WebserverSetup.Shared.Enums;
using Fennotra.WebserverSetup.Shared.Helper;
using Fennotra.WebserverSetup.Shared.Models;
using Fennotra.WebserverSetup.Shared.Services;
using Fennotra.WebserverSetup.Shared.Services.Log;
using Fennotra.WebserverSetup.Shared.Utilities;
using Xunit;

namespace Fennotra.WebserverSetup.Shared.Tests
{
    public class HelperTests
    {
        [Fact]
        public void AccountHashesAndAddressChecks()
        {
            // GetHashedAccount is pinned to a fixed expected hex digest, and the next line shows
            // Md5GenerateHash gives the same value for the same input.
            Assert.Equal("bdb498be77674006430921036d98f7bf", HashHelper.GetHashedAccount("ACME01"));
            Assert.Equal(HashHelper.GetHashedAccount("ACME01"), Utilities.Utilities.Md5GenerateHash("ACME01"));
            Assert.True(Utilities.Utilities.IsValidEmail("admin@acme.example"));
            // A display-name form such as "Name <address>" is rejected, so only a bare address
            // passes.
            Assert.False(Utilities.Utilities.IsValidEmail("Admin <admin@acme.example>"));
            Assert.False(Utilities.Utilities.IsValidEmail("not an address"));
        }

        [Fact]
        public void SetupConfigurationRoundTripsThroughTheSerializerAndComparesByValue()
        {
            var serializer = SerializerFactory.Create();
            var json = "{\"Preinstaller\":[{\"Silent\":true,\"Log\":false,\"IsMoveFolder\":true,\"ActionCommand\":{\"Name\":\"pre.cmd\",\"Params\":[\"-a\",\"b\"]}}]}";

            var config = serializer.Deserialize<PackageSetupConfiguration>(json);
            // Serializing and deserializing again must give back a configuration equal to the
            // first.
            var again = serializer.Deserialize<PackageSetupConfiguration>(serializer.Serialize(config));

            Assert.Equal(config, again);
            // Changing one nested parameter breaks equality, so the comparison reaches into each
            // step's ActionCommand.Params.
            again.Preinstaller[0].ActionCommand.Params[1] = "c";
            Assert.NotEqual(config, again);
            again.Preinstaller[0].ActionCommand.Params = null;
            Assert.NotEqual(config, again);
            // The asserts pin that equality fails against an empty Preinstaller list, against a
            // default instance, and even between two default instances.
            Assert.NotEqual(config, new PackageSetupConfiguration { Preinstaller = new List<ActionStep>() });
            Assert.NotEqual(new PackageSetupConfiguration(), new PackageSetupConfiguration());
            Assert.NotEqual(config, new PackageSetupConfiguration());
        }

        [Fact]
        public void JsonIsIndentedAndItsPropertiesFound()
        {
            var formatted = JsonHelper.FormatJson("{\"a\":{\"b\":\"x,{y}\"},\"c\":[1,2]}");

            // The expected output uses two-space indents, and the comma and braces inside the
            // string value "x,{y}" are left alone. Line endings are normalized so the check works
            // with either CRLF or LF.
            Assert.Equal("{\n  \"a\": {\n    \"b\": \"x,{y}\"\n  },\n  \"c\": [\n    1,\n    2\n  ]\n}", formatted.Replace("\r\n", "\n"));
            var data = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject("{\"AppSettings\":{\"HostPort\":\"1\"}}");
            // HasProperty checks the top-level keys of the dictionary that JavaScriptSerializer
            // produces.
            Assert.True(JsonHelper.HasProperty(data, "AppSettings"));
            Assert.False(JsonHelper.HasProperty(data, "Other"));
        }

        [Fact]
        public void ValuesAndNamesAreParsed()
        {
            Assert.True(Converter.StringToBoolean("yes"));
            Assert.True(Converter.StringToBoolean("1"));
            Assert.False(Converter.StringToBoolean("no"));
            // Parsing ignores case ("ft" gives FT), and unknown or empty text falls back to the
            // default passed in.
            Assert.Equal(AppCode.FT, AppHelper.ParseToEnum("ft", AppCode.SHARED));
            Assert.Equal(AppCode.SHARED, AppHelper.ParseToEnum("other", AppCode.SHARED));
            Assert.Equal(AppCode.SHARED, AppHelper.ParseToEnum("", AppCode.SHARED));
            Assert.Equal(@"\\server\share\scripts", AppHelper.GetUNCPath(@"\\server\share\scripts"));
            Assert.Equal("FennotraWebServerProxy", AppCodeInfo.GetFolderName("JA_WS"));
            Assert.Equal("TemplateRunnerUtility", AppCodeInfo.GetFolderName("SHARED"));
            // An application code with no known folder maps to an empty string.
            Assert.Equal("", AppCodeInfo.GetFolderName("JA_XX"));
        }

        [Fact]
        public void WindowsAccountNamesSplitIntoUserAndDomain()
        {
            var service = new UserAccountService(LogFactory.Create(null));

            Assert.Equal("bob", service.GetUsername(@"ACME\bob"));
            Assert.Equal("ACME", service.GetDomain(@"ACME\bob"));
            Assert.Equal("bob", service.GetUsername("bob@acme.example"));
            Assert.Equal("acme.example", service.GetDomain("bob@acme.example"));
            Assert.Equal("bob", service.GetUsername("bob"));
            Assert.Equal("", service.GetDomain("bob"));
        }

        [Fact]
        public void FileOperationsWriteMoveCopyAndDelete()
        {
            var folder = StubProcess.NewFolder();
            var files = new FileOperation();
            var first = Path.Combine(folder, "first.txt");

            files.WriteToFile(first, new List<string> { "a", "b" });
            files.AppendToFile(first, "c");
            // copy.txt is made before the move, so it holds the lines a and b, and the first
            // read-back comparison below depends on this order.
            files.FileCopy(first, Path.Combine(folder, "copy.txt"), false);
            files.CreateFile(Path.Combine(folder, "moved.txt"));
            // moved.txt already exists as an empty file, and the read-back below shows the move
            // replaces it with the source.
            files.FileMove(first, Path.Combine(folder, "moved.txt"));
            files.WriteAllBytes(Path.Combine(folder, "bytes.bin"), new byte[] { 1, 2 });
            files.FileDelete(Path.Combine(folder, "bytes.bin"));

            Assert.False(files.FileExists(first));
            Assert.Equal(new[] { "a", "b", "c" }, files.ReadAllLines(Path.Combine(folder, "moved.txt")));
            Assert.Equal(files.ReadFile(Path.Combine(folder, "copy.txt")), files.ReadFile(Path.Combine(folder, "moved.txt")));
            Assert.False(files.FileExists(Path.Combine(folder, "bytes.bin")));
        }

        [Fact]
        public void AccessGrantsThatTheSystemRefusesAreLogged()
        {
            var folder = StubProcess.NewFolder();
            var log = LogFactory.Create(Path.Combine(folder, "access.log"));
            var service = new DirectoryFileAccessService(new HostingSystem(), log);
            Directory.CreateDirectory(Path.Combine(folder, "app"));

            // On this host the grant on an existing folder fails, and the log names only the last
            // folder segment, "app".
            service.GrantDirAccess(Path.Combine(folder, "app"), FileSystemRights.ReadAndExecute);
            // A missing folder is logged as a warning with its full path instead of being created.
            service.GrantDirAccess(Path.Combine(folder, "missing"), FileSystemRights.ReadAndExecute);

            var text = File.ReadAllText(log.LogFileName);
            Assert.Contains("Error to GrantDirInfoAccess => app", text);
            Assert.Contains("Warning " + Path.Combine(folder, "missing") + " is not exist", text);
        }
    }
}
