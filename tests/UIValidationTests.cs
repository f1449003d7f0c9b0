/*
 * Calls IsFennotraDirectory on four folders in a fresh temp tree. Only the DATA folder whose
 * parent holds sbbwin.exe passes, and the rejected folders must leave both reasons in the log.
 */
using System.IO;
using Fennotra.WebserverSetup.Shared.Services;
using Fennotra.WebserverSetup.Shared.Services.Log;
using Xunit;

namespace Fennotra.WebserverSetup.Shared.Tests
{
    public class UIValidationTests
    {
        [Fact]
        public void DataFolderBesideSbbwinIsAFennotraDirectory()
        {
            var root = StubProcess.NewFolder();
            var log = LogFactory.Create(Path.Combine(root, "test.log"));
            var validation = new UIValidation(new HostingSystem(), log);
            // The accepted folder is named DATA, while "other/data" is lower case and also has no
            // sbbwin.exe beside it.
            Directory.CreateDirectory(Path.Combine(root, "fennotra", "DATA"));
            File.WriteAllText(Path.Combine(root, "fennotra", "sbbwin.exe"), "");
            Directory.CreateDirectory(Path.Combine(root, "other", "data"));
            Directory.CreateDirectory(Path.Combine(root, "fennotra", "logs"));

            Assert.True(validation.IsFennotraDirectory(Path.Combine(root, "fennotra", "DATA")));
            Assert.False(validation.IsFennotraDirectory(Path.Combine(root, "other", "data")));
            Assert.False(validation.IsFennotraDirectory(Path.Combine(root, "fennotra", "logs")));
            // This path is never created on disk.
            Assert.False(validation.IsFennotraDirectory(Path.Combine(root, "missing", "data")));
            Assert.Contains("sbbwin.exe file is not in parent directory", File.ReadAllText(log.LogFileName));
            Assert.Contains("Data folder is not in the path", File.ReadAllText(log.LogFileName));
        }
    }
}
