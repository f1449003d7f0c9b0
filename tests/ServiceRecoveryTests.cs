using System;
using System.Diagnostics;
using System.IO;
using Fennotra.WebserverSetup.Shared.Services;
using Fennotra.WebserverSetup.Shared.Services.Log;
using Xunit;

namespace Fennotra.WebserverSetup.Shared.Tests
{
    [Collection(ServiceDataCfg.Name)]
    public class ServiceRecoveryTests
    {
        private static string RunServiceRecovery(string fail, string received)
        {
            var exeFolder = StubProcess.NewFolder();
            var dataFolder = StubProcess.NewFolder();
            // The test output is copied into a fresh folder so that the executable's Logs folder
            // and the script's marker file belong to this run alone.
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                File.Copy(file, Path.Combine(exeFolder, Path.GetFileName(file)));
            }
            // This script only writes an autoupdate.ran file in its working folder, which lets the
            // test tell whether it was run.
            File.WriteAllText(Path.Combine(exeFolder, "AutoUpdate.bat"), "#!/bin/sh\necho ran > autoupdate.ran\n");
            Process.Start("chmod", $"+x \"{Path.Combine(exeFolder, "AutoUpdate.bat")}\"").WaitForExit();
            ServiceDataCfg.Write("AccountCode=ACME01", "DBPassword=", "DomainUserPwd=", "FennotraAppSqlPassword=");

            using (var webApi = new StubProcess("webapi/webapi.py", dataFolder))
            {
                var startInfo = new ProcessStartInfo("mono", "ServiceRecovery.exe " + fail)
                {
                    WorkingDirectory = exeFolder,
                    UseShellExecute = false
                };
                startInfo.EnvironmentVariables["FennotraWebApi"] = $"http://127.0.0.1:{webApi.Port}";
                using (var process = Process.Start(startInfo))
                {
                    Assert.True(process.WaitForExit(120000));
                }
            }

            // Substring(6) drops "/fail=", so "/fail=2" expects "CrashCount": 2 in the recorded
            // requests.
            Assert.Contains("\"CrashCount\": " + fail.Substring(6), File.ReadAllText(Path.Combine(dataFolder, "received.jsonl")));
            Assert.Contains(received, File.ReadAllText(Path.Combine(dataFolder, "received.jsonl")));
            // The script must run on the first failure and on no other.
            Assert.Equal(fail == "/fail=1", File.Exists(Path.Combine(exeFolder, "autoupdate.ran")));
            return File.ReadAllText(Directory.GetFiles(Path.Combine(exeFolder, "Logs"), "*.serviceRecovery.log")[0]);
        }

        [Fact]
        public void FirstFailureReportsTheCrashAndRunsAutoUpdate()
        {
            var log = RunServiceRecovery("/fail=1", "\"AccountCode\": \"ACME01\"");

            Assert.Contains("Reported crash 1 of account ACME01", log);
            Assert.Contains("Run autoupdate", log);
            Assert.Contains("Checking service status", log);
        }

        [Fact]
        public void SecondFailureRestartsInMinimalMode()
        {
            var log = RunServiceRecovery("/fail=2", Utilities.Utilities.Md5GenerateHash("ACME01"));

            Assert.Contains("Start server in minimal mode", log);
            Assert.DoesNotContain("Run autoupdate", log);
        }
    }
}
