/*
 * Tests HostApplicationService as it installs packages from a temp folder, runs pre-install and
 * certificate scripts, downloads and extracts repository archives, updates the updater, and
 * reports web server status. xUnit makes a new instance for each test, so each test gets a fresh
 * HostFolders root and a log file inside it. The service is built with a real HostingSystem, file
 * access service, file operations, serializer and command executer. Archives are built with the 7z
 * command line, and the repository is served by the WebApi helper.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Fennotra.WebserverSetup.Shared.Models;
using Fennotra.WebserverSetup.Shared.Services;
using Fennotra.WebserverSetup.Shared.Services.Log;
using Fennotra.WebserverSetup.Shared.Utilities;
using Xunit;

namespace Fennotra.WebserverSetup.Shared.Tests
{
    /// <summary>
    /// Sharing the HostFolders collection keeps these tests from running at the same time as others
    /// that use the same folders.
    /// </summary>
    [Collection(HostFolders.Name)]
    public class HostApplicationServiceTests
    {
        private readonly HostFolders _folders = new HostFolders();
        private readonly ILog _log;
        private readonly HostApplicationService _service;

        public HostApplicationServiceTests()
        {
            _log = LogFactory.Create(Path.Combine(_folders.Root, "host.log"));
            var hostingSystem = new HostingSystem();
            _service = new HostApplicationService(_log, hostingSystem, new DirectoryFileAccessService(hostingSystem, _log),
                new FileOperation(), SerializerFactory.Create(), new HostCmdExecuter(_log));
        }

        /// <summary>
        /// Asserts the move succeeds before returning the package name, and passes a no-op
        /// callback.
        /// </summary>
        private string Install(string tmp, string installationFolder)
        {
            Assert.True(_service.MovePackagesFromTempToApplicationFolder(tmp, installationFolder, () => { }, out var packageName));
            return packageName;
        }

        [Fact]
        public void PackagesRunTheirPreInstallStepAndMoveToTheirTargets()
        {
            var tmp = Path.Combine(_folders.Root, "tmp");
            var install = Path.Combine(_folders.Root, "install");
            // The Preinstaller step names pre.sh, with parameters that the service passes to the
            // script.
            _folders.Write("tmp/Packages/App1/setup.json",
                "{\"Preinstaller\":[{\"Silent\":true,\"Log\":true,\"IsMoveFolder\":true,\"ActionCommand\":{\"Name\":\"pre.sh\",\"Params\":[\"--mode\",\"install\"]}}]}");
            // The script writes its arguments two levels above its working directory. That lands
            // pre.args in tmp, which shows the script runs from inside the package folder.
            var script = _folders.Write("tmp/Packages/App1/pre.sh", "#!/bin/sh\necho \"$@\" > \"$PWD/../../pre.args\"\n");
            // The script must be executable before the service can launch it.
            HostFolders.Run("chmod", $"+x \"{script}\"");
            _folders.Write("tmp/Packages/App1/bin/app.dll", "app");
            _folders.Write("tmp/Packages/App1/app.config", "config");
            _folders.Write("tmp/Packages/Common/common.dll", "common");
            // A package named with the TemplateRunnerUtility suffix lands in the
            // TemplateRunnerUtility applications folder, as asserted below.
            _folders.Write("tmp/Packages/FennotraTemplateRunnerUtility/TemplateRunnerUtility.exe", "tru");

            Install(tmp, install);

            // The service appends /wsi:<installation folder> after the configured parameters.
            Assert.Equal($"--mode install /wsi:{install}", File.ReadAllText(Path.Combine(tmp, "pre.args")).Trim());
            Assert.Equal("app", File.ReadAllText(Path.Combine(install, "bin", "app.dll")));
            Assert.True(File.Exists(Path.Combine(install, "app.config")));
            // The Common package goes to the shared applications folder, not the installation
            // folder.
            Assert.Equal("common", File.ReadAllText(Path.Combine(_folders.Applications, "Common", "common.dll")));
            Assert.True(File.Exists(Path.Combine(_folders.Applications, "TemplateRunnerUtility", "TemplateRunnerUtility.exe")));
            // The App1 package folder is left empty once its contents have moved.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(tmp, "Packages", "App1")));
        }

        [Fact]
        public void SslFilesRunTheCertificateScriptInPowerShellAndStayBehind()
        {
            var tmp = Path.Combine(_folders.Root, "tmp");
            var package = Path.Combine(tmp, "Packages", "Ssl");
            _folders.Write("tmp/Packages/Ssl/jonasapp.pfx", "pfx");
            // key.txt holds the certificate password that is passed to the script.
            _folders.Write("tmp/Packages/Ssl/key.txt", "pfx-pass");
            _folders.Write("tmp/Packages/Ssl/UpdateCert.ps1",
                "param($serviceName, $certificateFile, $password, $packageDir)\n" +
                "Set-Content -Path (Join-Path $packageDir 'cert.args') -Value \"$serviceName|$certificateFile|$password|$packageDir\"\n");
            _folders.Write("tmp/Packages/Ssl/web.dll", "web");
            Directory.CreateDirectory(Path.Combine(_folders.Root, "install"));

            Install(tmp, Path.Combine(_folders.Root, "install"));

            // The script gets the service name, the full path of the pfx, the password from
            // key.txt and the package folder, in that order.
            Assert.Equal($"Fennotra WebServer|{Path.Combine(package, "jonasapp.pfx")}|pfx-pass|{package}",
                File.ReadAllText(Path.Combine(package, "cert.args")).Trim());
            Assert.True(File.Exists(Path.Combine(_folders.Root, "install", "web.dll")));
            // Other files in the Ssl package are installed, but key.txt is not copied to the
            // installation folder.
            Assert.False(File.Exists(Path.Combine(_folders.Root, "install", "key.txt")));
        }

        [Fact]
        public void SslUpdateWithoutKeyFileIsSkipped()
        {
            _folders.Write("tmp/Packages/Ssl/jonasapp.pfx", "pfx");
            _folders.Write("tmp/Packages/Ssl/UpdateCert.ps1", "Set-Content -Path ran.txt -Value ran");

            Install(Path.Combine(_folders.Root, "tmp"), Path.Combine(_folders.Root, "install"));

            // Without key.txt the certificate step is skipped with an error in the log, and the
            // script never runs.
            Assert.Contains("ERROR Updating certificate, key file not found", File.ReadAllText(_log.LogFileName));
            Assert.False(File.Exists(Path.Combine(_folders.Root, "tmp", "Packages", "Ssl", "ran.txt")));
        }

        /// <summary>
        /// Archives the Packages folder under the staging directory, so each archive's root is
        /// Packages/&lt;name&gt;.
        /// </summary>
        private static void Archive(string staging, string archive)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(archive));
            HostFolders.Run("7z", $"a -bd \"{archive}\" Packages", staging);
        }

        [Fact]
        public void UpdateApplicationsDownloadsExtractsAndMovesTheListedPackages()
        {
            using (var webApi = new WebApi())
            {
                Environment.SetEnvironmentVariable("ASPNETCORE_ENVIRONMENT", null);
                _folders.Write("stage/Packages/WebServer/appsettings.json",
                    "{\"AppSettings\":{\"HostPort\":\"1\",\"HostSPort\":\"2\",\"SslCertificate\":\"old\",\"Other\":\"kept\"}}");
                _folders.Write("stage/Packages/WebServer/web.dll", "web");
                // Archives sit under repository/<application code>/, which is where the repository
                // service downloads from.
                Archive(Path.Combine(_folders.Root, "stage"), Path.Combine(webApi.DataFolder, "repository", "JA_WS", "WebServer.7z"));
                _folders.Write("stageFt/Packages/FT/ft.dll", "ft");
                Archive(Path.Combine(_folders.Root, "stageFt"), Path.Combine(webApi.DataFolder, "repository", "JA_FT", "FT.7z"));
                // The lists differ in line ending, and one has a Version line, so the test covers
                // more than one list format.
                webApi.AddFile("repository/JA_WS/_repository.list", "WebServer.7z\r\nVersion: 2.0\r\n");
                webApi.AddFile("repository/JA_FT/_repository.list", "FT.7z\n");
                var updateDir = Path.Combine(_folders.Root, "updater");
                Directory.CreateDirectory(updateDir);
                // Extraction uses the 7zDec.exe found in the update folder, so it has to be copied
                // there first.
                File.Copy(Path.Combine(StubProcess.RepoRoot(), "stubs", "bin", "7zDec.exe"), Path.Combine(updateDir, "7zDec.exe"));
                var log = LogFactory.Create(Path.Combine(_folders.Root, "repo.log"));
                var applications = new[]
                {
                    new AppCodeInfo { ApplicationCode = "JA_WS", FolderName = AppCodeInfo.GetFolderName("JA_WS") },
                    new AppCodeInfo { ApplicationCode = "JA_FT", FolderName = AppCodeInfo.GetFolderName("JA_FT") }
                };
                // These values are written into AppSettings as HostPort, HostSPort and
                // SslCertificate, while other keys such as Other keep their values.
                var srvData = new Hashtable { ["HttpPort"] = "8080", ["HTTPSPort"] = "8443", ["Certificate"] = "fennotra.local" };

                Assert.True(_service.UpdateApplications(Path.Combine(_folders.Root, "tmp"), updateDir, applications,
                    new[] { "WebServer.7z", "FT.7z", "Readme.txt" }, new HostRepoService(VariableName.ENV_VARIABLE, log, new HostingSystem()),
                    new HostZipService(log), srvData, () => { }, () => { }));

                var settings = File.ReadAllText(Path.Combine(_folders.Applications, "FennotraWebServerProxy", "appsettings.json"));
                Assert.Contains("\"HostPort\": \"8080\"", settings);
                Assert.Contains("\"HostSPort\": \"8443\"", settings);
                Assert.Contains("\"SslCertificate\": \"fennotra.local\"", settings);
                Assert.Contains("\"Other\": \"kept\"", settings);
                Assert.Equal("web", File.ReadAllText(Path.Combine(_folders.Applications, "FennotraWebServerProxy", "web.dll")));
                Assert.Equal("ft", File.ReadAllText(Path.Combine(_folders.Applications, "FieldTime-API", "ft.dll")));
                // Readme.txt is in neither repository list, so it is never requested.
                Assert.DoesNotContain("Readme.txt", webApi.Received);
                // Four repository requests: one list and one archive for each of the two
                // applications.
                Assert.Equal(4, webApi.Received.Split('\n').Count(t => t.Contains("/repository/")));

                File.Delete(Path.Combine(_folders.Applications, "FieldTime-API", "ft.dll"));
                // A directory now sits where ft.dll must be written, so the second update cannot
                // place the file and returns false.
                Directory.CreateDirectory(Path.Combine(_folders.Applications, "FieldTime-API", "ft.dll"));
                Assert.False(_service.UpdateApplications(Path.Combine(_folders.Root, "tmp2"), updateDir, applications.Skip(1), new[] { "FT.7z" },
                    new HostRepoService(VariableName.ENV_VARIABLE, log, new HostingSystem()), new HostZipService(log), srvData, () => { }, () => { }));
            }
        }

        [Fact]
        public void ZipPackagesExtractOverAnEarlierInstall()
        {
            _folders.Write("stage/a/app.dll", "new");
            _folders.Write("stage/a/readme.txt", "readme");
            _folders.Write("stage/b/readme.txt", "readme");
            _folders.Write("stage/b/bin/lib.dll", "lib");
            // Two zip archives are built, one with a nested bin folder, so the test covers
            // overwriting existing files and creating subfolders.
            HostFolders.Run("7z", "a -tzip -bd ../../zips/a.zip app.dll readme.txt", Path.Combine(_folders.Root, "stage", "a"));
            HostFolders.Run("7z", "a -tzip -bd ../../zips/b.zip readme.txt bin", Path.Combine(_folders.Root, "stage", "b"));
            var appDir = Path.GetDirectoryName(_folders.Write("app/app.dll", "old"));

            // Every zip in the folder is extracted into the application folder, with null for the
            // last two arguments.
            Assert.True(new HostZipService(_log).ExtractFiles(Path.Combine(_folders.Root, "zips"), appDir, null, null));

            // The earlier app.dll is overwritten by the archived one.
            Assert.Equal("new", File.ReadAllText(Path.Combine(appDir, "app.dll")));
            Assert.Equal("lib", File.ReadAllText(Path.Combine(appDir, "bin", "lib.dll")));
        }

        [Fact]
        public void UpdateUpdaterBringsUtilsAndCommon()
        {
            using (var webApi = new WebApi())
            {
                _folders.Write("stageUtils/Packages/Utils/Update.exe", "update");
                // Updater packages come from the WS repository folder.
                Archive(Path.Combine(_folders.Root, "stageUtils"), Path.Combine(webApi.DataFolder, "repository", "WS", "Utils.7z"));
                _folders.Write("stageCommon/Packages/Common/common.dll", "common");
                Archive(Path.Combine(_folders.Root, "stageCommon"), Path.Combine(webApi.DataFolder, "repository", "WS", "Common.7z"));
                var updateDir = Path.Combine(_folders.Root, "updater");
                Directory.CreateDirectory(updateDir);
                File.Copy(Path.Combine(StubProcess.RepoRoot(), "stubs", "bin", "7zDec.exe"), Path.Combine(updateDir, "7zDec.exe"));

                Assert.True(_service.UpdateUpdater(Path.Combine(_folders.Root, "tmp"), updateDir, new[] { "Utils.7z", "Common.7z" },
                    new HostRepoService(VariableName.ENV_VARIABLE, _log, new HostingSystem()), new HostZipService(_log), () => { }, () => { }));

                // The Utils package is extracted into the updater folder itself, and Common goes
                // to the shared applications folder.
                Assert.Equal("update", File.ReadAllText(Path.Combine(updateDir, "Update.exe")));
                Assert.Equal("common", File.ReadAllText(Path.Combine(_folders.Applications, "Common", "common.dll")));
            }
        }

        [Fact]
        public void UpdateUpdaterStopsWhenTheDownloadFails()
        {
            using (new WebApi())
            {
                Assert.False(_service.UpdateUpdater(Path.Combine(_folders.Root, "tmp"), _folders.Root, new[] { "Utils.7z" },
                    new HostRepoService(VariableName.ENV_VARIABLE, _log, new HostingSystem()), new HostZipService(_log), () => { }, () => { }));
                // With no archive to serve, the download fails and the log names the WS
                // repository.
                Assert.Contains("Could not download repository files of WS", File.ReadAllText(_log.LogFileName));
            }
        }

        [Fact]
        public void WebServerStatusNamesTheCertificateAndTheFileVersions()
        {
            // The test certificate is created for a common name returned through commonName, and
            // the assert below expects it to expire 30 days out.
            _folders.AddCertificate("status", out var commonName);
            var appDir = Path.Combine(_folders.Root, "updater");
            Directory.CreateDirectory(appDir);
            var testAssemblyFolder = AppDomain.CurrentDomain.BaseDirectory;
            // Any executable with a version works here, and its copy named Update.exe is read as
            // 1.0.0.0.
            File.Copy(Path.Combine(testAssemblyFolder, "ServiceRecovery.exe"), Path.Combine(appDir, "Update.exe"));
            Directory.CreateDirectory(Path.Combine(_folders.Applications, "FennotraWebServerProxy"));
            File.Copy(Path.Combine(testAssemblyFolder, "Fennotra.WebserverSetup.Shared.dll"),
                Path.Combine(_folders.Applications, "FennotraWebServerProxy", "FennotraWebServer.dll"));

            var status = _service.GetWebServerStatus(appDir, commonName);

            Assert.Equal(commonName, status.CertificateStatus.Name);
            Assert.Equal(DateTime.Now.AddDays(30).Date, DateTime.Parse(status.CertificateStatus.ExpDateTime).Date);
            // Only the two files present are listed, in this order, each with version 1.0.0.0.
            Assert.Equal(new[] { "Update.exe", "FennotraWebServer.dll" }, status.ServerApps.Select(t => t.Name).ToArray());
            Assert.All(status.ServerApps, t => Assert.Equal("1.0.0.0", t.Version));
            // The missing Uninstall.exe is logged as an exception instead of failing the status
            // call.
            Assert.Contains("Exception while getting version of file Uninstall.exe", File.ReadAllText(_log.LogFileName));
            // An unknown certificate name gives a null CertificateStatus, while an empty name
            // gives a status named "Certificate Name Not Specified".
            Assert.Null(_service.GetWebServerStatus(appDir, "unknown.fennotra.local").CertificateStatus);
            Assert.Equal("Certificate Name Not Specified", _service.GetWebServerStatus(appDir, "").CertificateStatus.Name);
        }
    }
}
