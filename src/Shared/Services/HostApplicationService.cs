/*
 * Installs and updates server application packages on the host and reports what is installed.
 * UpdateApplications and UpdateUpdater download repository files, extract the matching 7z archive
 * into the temp folder, then hand the extracted folders to MoveArtifactFromTempToApplicationFolder
 * or MovePackagesFromTempToApplicationFolder. Those move methods clear the destination, move each
 * file, and delete the emptied source through MoveDirectory, CopyDirectory and DeleteDirectory.
 * Along the way the code can run pre-install commands from a package's setup.json, a PowerShell
 * certificate script, or rewrite the web server's appsettings JSON. All file system, process and
 * command work goes through the injected services, and the class keeps no mutable state between
 * calls.
 */
using Fennotra.WebserverSetup.Shared.Helper;
using Fennotra.WebserverSetup.Shared.Models;
using Fennotra.WebserverSetup.Shared.Services.Interfaces;
using Fennotra.WebserverSetup.Shared.Utilities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Fennotra.WebserverSetup.Shared.Services
{
    /// <summary>
    /// Every public method is synchronous and may block for several seconds because of fixed
    /// Thread.Sleep waits and directory-deletion polling.
    /// </summary>
    public class HostApplicationService : IHostApplicationService
    {
        private readonly IHostingSystem _hostingSystem;
        private readonly Log.ILog _log;
        private readonly IDirectoryFileAccessService _directoryFileAccessService;
        private readonly IFileOperation _fileOperation;
        private readonly ISerializer _serializer;
        private readonly IHostCmdExecuter _hostCmdExecuter;
        /// <summary>
        /// File names whose move failures are tolerated in MovePackagesFromTempToApplicationFolder:
        /// an error on one of these is swallowed instead of aborting the package.
        /// </summary>
        private string[] _postUpdateFiles = { "Update.exe", "FileCoder.dll", "autoupdate.bat", "Ninject.dll", "Fennotra.WebserverSetup.Common.dll" };
        /// <summary>
        /// Package subfolders with these names are not deleted at the destination before the move,
        /// so their new contents are merged into the existing folders instead of replacing them.
        /// </summary>
        private string[] _commonFolders = { "runtimes", "ref" };

        public HostApplicationService(Log.ILog log, IHostingSystem hostingSystem, IDirectoryFileAccessService directoryFileAccess, IFileOperation fileOperation, ISerializer serializer, IHostCmdExecuter hostCmdExecuter)
        {
            _hostingSystem = hostingSystem;
            _log = log;
            _directoryFileAccessService = directoryFileAccess;
            _fileOperation = fileOperation;
            _serializer = serializer;
            _hostCmdExecuter = hostCmdExecuter;
        }

        /// <summary>
        /// After requesting a recursive delete, this polls existence up to 128 times at 256 ms
        /// intervals, so it waits at most 128 × 256 = 32,768 ms (about 33 s). If the folder still
        /// exists after that, it returns without an error.
        /// </summary>
        private void DeleteDirectory(string dir)
        {
            if (_hostingSystem.DirectoryExists(dir))
            {
                _hostingSystem.DeleteDirectory(dir, true);
            }
            // The poll also runs when the directory never existed, but it breaks on the first
            // check, so the cost is a single 256 ms sleep.
            for (int i = 0; i < 128; i++)
            {
                Thread.Sleep(256);
                if (!_hostingSystem.DirectoryExists(dir)) break;
            }
        }

        /// <summary>
        /// CopyDirectory moves the files rather than copying them, so this leaves only empty
        /// folders under src, which DeleteDirectory then removes.
        /// </summary>
        public void MoveDirectory(string src, string dest)
        {
            CopyDirectory(src, dest);
            Thread.Sleep(4000);//adding 4 sec due to internal IIS worker process crash
            DeleteDirectory(src);
        }

        /// <summary>
        /// Builds a status snapshot: certificate details plus the file version of each known
        /// updater and web server binary that can be read. A file whose version lookup throws is
        /// logged and left out of ServerApps instead of failing the whole call.
        /// </summary>
        public ApplicationEnvironment GetWebServerStatus(string appDir, string certName)
        {
            ApplicationEnvironment application = new ApplicationEnvironment();
            // GetCertificateDetails returns null when no certificate matches, so CertificateStatus
            // can be null.
            application.CertificateStatus = GetCertificateDetails(certName);
            application.ServerApps = new List<AppModule>();
            application.ActionType = 1;
            string[] updateFiles = { "Update.exe", "Uninstall.exe" };
            string[] webServerFiles = {
                "FennotraWebServer.dll",
                "DMS.Server.dll",
                "Fennotra.JCAM.FennotraDocument.Controller.dll",
                "Fennotra.JCAM.OnlineForms.Controller.dll",
                "FennotraHAServer.dll",
                "FennotraPortal.Field.Server.dll",
                "FennotraPortal.EBI.Server.dll" };
            Dictionary<string, string> filesDict = new Dictionary<string, string>();
            // The updater files are expected directly in appDir and are added without checking
            // that they exist. A missing one shows up as a logged GetFileVersion exception below.
            updateFiles.ToList().ForEach(x =>
            {
                filesDict.Add(x, _hostingSystem.PathCombine(appDir, x));
            });
            // Each web server binary is searched recursively under the software directory, and
            // only the first match is used. Names with no match are left out entirely. The two
            // name arrays share no entries, so Dictionary.Add cannot hit a duplicate key.
            foreach (string file in webServerFiles)
            {
                string[] files = _hostingSystem.GetFiles(VariableName.FennotraSoftwareDirectory, file, SearchOption.AllDirectories);
                if (files.Length > 0)
                {
                    filesDict.Add(file, files[0]);
                }
            }
            foreach (var pair in filesDict)
            {
                try
                {
                    application.ServerApps.Add(new AppModule { Name = pair.Key, Version = _hostingSystem.GetFileVersion(pair.Value) });
                }
                catch (Exception ex)
                {
                    _log.Write(string.Format("Exception while getting version of file {0} => {1}", pair.Key, ex));
                }
            }
            return application;
        }

        /// <summary>
        /// Recreates the folder tree of src under dest, then moves every file across. Each path is
        /// mapped with a string replace, e.g. src C:\tmp\A and file C:\tmp\A\bin\x.dll give
        /// dest\bin\x.dll.
        /// </summary>
        private void CopyDirectory(string src, string dest)
        {
            _hostingSystem.CreateDirectory(dest);
            // Folders are created before any file is moved so that every target directory already
            // exists when FileMove runs.
            foreach (var folder in _hostingSystem.GetDirectories(src, "*", SearchOption.AllDirectories))
            {
                _hostingSystem.CreateDirectory(folder.Replace(src, dest));
            }
            foreach (string file in _hostingSystem.GetFiles(src, "*.*", SearchOption.AllDirectories))
            {
                _fileOperation.FileMove(file, file.Replace(src, dest));
            }
        }

        /// <summary>
        /// For each folder under tmpDir\Packages this optionally runs setup.json pre-install
        /// commands, then replaces the matching destination folders and files. A folder or file
        /// move error is logged, packageName is set to the failing package (visible to the caller
        /// because it is an out parameter), and the exception is rethrown. progressCallback fires
        /// once per package that finishes moving.
        /// </summary>
        public bool MovePackagesFromTempToApplicationFolder(string tmpDir, string installationFolder, Action progressCallback, out string packageName)
        {
            bool result = true;
            packageName = string.Empty;
            // Delete failures for these names at the destination are not logged; see the pre-move
            // delete loop below.
            var exceptionList = new List<string> { "Update.exe", "FileCoder.dll", "autoupdate.bat" };

            foreach (var package in _hostingSystem.GetDirectories(_hostingSystem.PathCombine(tmpDir, "Packages")))
            {
                bool applyMove = true;

                var setupJsonFile = _hostingSystem.PathCombine(package, "setup.json");
                if (File.Exists(setupJsonFile))
                {
                    var jsonAsString = _fileOperation.ReadFile(setupJsonFile);
                    var packageConfig = _serializer.Deserialize<PackageSetupConfiguration>(jsonAsString);
                    // Each pre-install step overwrites applyMove, including steps without a
                    // command, so the last step in the list decides whether this package's content
                    // is moved or just deleted.
                    if (packageConfig.Preinstaller.Any())
                    {
                        // Executing pre installation steps
                        foreach (var preInstallStep in packageConfig.Preinstaller)
                        {
                            applyMove = preInstallStep.IsMoveFolder;
                            if (preInstallStep.ActionCommand == null) continue;
                            var commandArguments = default(string);
                            var commandValuesAsString = new StringBuilder();
                            // Command line example: Params ["-a","-b"] with installationFolder
                            // C:\X gives -a -b "/wsi:C:\X". With no Params, commandArguments stays
                            // null, so no leading space is added and the line is just "/wsi:C:\X".
                            if (preInstallStep.ActionCommand.Params.Any())
                            {
                                commandArguments = string.Join(" ", preInstallStep.ActionCommand.Params);
                                commandValuesAsString.Append(commandArguments);
                            }
                            if (commandArguments != null)
                            {
                                commandValuesAsString.Append(" ");
                            }

                            // Adding mounted point installation folder
                            var mountedPoint = installationFolder;
                            commandValuesAsString.Append($"\"/wsi:{mountedPoint}\"");

                            // The command file is resolved relative to the package folder and run
                            // with the package folder as the third argument; the same callback is
                            // passed for both progress slots.
                            _hostCmdExecuter.Execute(_hostingSystem.PathCombine(package, preInstallStep.ActionCommand.Name),
                                                     commandValuesAsString.ToString(),
                                                     package,
                                                     progressCallback,
                                                     progressCallback, true);
                        }
                    }
                }

                // This is a plain case-sensitive substring test on the whole package path, so any
                // path containing ELK is skipped here, though its pre-install steps above have
                // already run.
                if (!package.Contains("ELK"))
                {
                    _log.Write($"Moving files of '{package}' to Installation folder");

                    // The destination defaults to installationFolder. The Common and
                    // FennotraTemplateRunnerUtility packages are redirected below to fixed
                    // locations, which are created if needed and granted ReadAndExecute.
                    var architecturePath = installationFolder;
                    // The match is on the end of the full path, so only a package folder named
                    // exactly Common directly under Packages is redirected.
                    if (package.EndsWith(_hostingSystem.PathCombine("Packages", "Common")))
                    {
                        architecturePath = _hostingSystem.PathCombine(VariableName.FennotraSoftwareDirectory, "Common");
                        // Creating Common Folder
                        if (!_hostingSystem.DirectoryExists(architecturePath))
                        {
                            _hostingSystem.CreateDirectory(architecturePath);
                        }
                        _directoryFileAccessService.GrantDirAccess(architecturePath, FileSystemRights.ReadAndExecute);
                    }

                    if (package.EndsWith(_hostingSystem.PathCombine("Packages", "FennotraTemplateRunnerUtility")))
                    {
                        _log.Write($"Moving {VariableName.TEMPLATE_RUNNER_UTILITY_NAME}");
                        architecturePath = _hostingSystem.PathCombine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Fennotra Software Applications", "TemplateRunnerUtility");
                        // Creating TRU Folder
                        if (!_hostingSystem.DirectoryExists(architecturePath))
                        {
                            _hostingSystem.CreateDirectory(architecturePath);
                        }
                        _directoryFileAccessService.GrantDirAccess(architecturePath, FileSystemRights.ReadAndExecute);
                        // This either registers the machine-level environment variable or, if it
                        // already exists, stops running instances of the utility before its files
                        // are replaced.
                        CheckTemplateRunnerUtilityEnvVariable(architecturePath);
                    }

                    // Phase one deletes each destination subfolder that this package will replace.
                    // Delete errors are only logged, so a folder that cannot be removed is then
                    // merged into by the move below.
                    var directories = Directory.GetDirectories(package);

                    foreach (string p in directories)
                    {
                        string destFolder = _hostingSystem.PathCombine(architecturePath, Path.GetFileName(p));
                        try
                        {
                            DirectoryInfo folder = new DirectoryInfo(p);
                            if (_commonFolders.Contains(folder.Name))
                            {
                                continue;
                            }
                            DeleteDirectory(destFolder);
                        }
                        catch (Exception ex)
                        {
                            _log.Write("Error to delete directory" + destFolder + ": " + ex.Message);
                        }
                    }
                    GC.Collect();//cleaning up the memory before moving a directory due to OutOfMemoryException

                    // Phase two moves each subfolder to the destination, or deletes it from the
                    // temp package when applyMove is false. Any failure aborts the whole method
                    // via rethrow.
                    foreach (string p in directories)
                    {
                        try
                        {
                            var destFolder = _hostingSystem.PathCombine(architecturePath, Path.GetFileName(p));
                            if (applyMove)
                            {
                                MoveDirectory(p, destFolder);
                            }
                            else
                            {
                                DeleteDirectory(p);
                            }
                        }
                        catch (Exception ex)
                        {
                            _log.Write($"*** Error moving folder '{p}' from '{package}' to Installation folder");
                            if (ex.Message != null)
                            {
                                _log.Write(ex.Message);
                            }
                            if (ex.InnerException != null && ex.InnerException.Message != null)
                            {
                                _log.Write(ex.InnerException.Message);
                            }
                            packageName = package;
                            result = false;
                            throw;
                        }
                    }

                    // Only top-level files of the package are handled from here on; nested files
                    // were already handled with their subfolders.
                    var files = _hostingSystem.GetFiles(package);

                    // Delete files in fennotra software directory first
                    foreach (string file in files)
                    {
                        string fileName = _hostingSystem.GetFileName(file);
                        string destFile = _hostingSystem.PathCombine(architecturePath, fileName);
                        try
                        {
                            _fileOperation.FileDelete(destFile);
                        }
                        catch (Exception ex)
                        {
                            if (!exceptionList.Contains(fileName))
                            {
                                _log.Write("Error to delete file:" + destFile + " Message: " + ex.Message);
                            }
                        }
                    }

                    foreach (var file in files)
                    {
                        string fileName = _hostingSystem.GetFileName(file);
                        try
                        {
                            // The certificate script file triggers UpdateCertificate instead of
                            // being moved. It is tested before the generic SSL filter below, which
                            // would otherwise skip it. A failed certificate update only logs a
                            // warning and does not affect result.
                            if (file.EndsWith(VariableName.SslUpdateFiles[(int)VariableName.SslUpdateFileIndex.script]))
                            {
                                if (!UpdateCertificate(tmpDir, package))
                                {
                                    _log.Write("Warning: There were errors during SSL certificate update");
                                }
                            }
                            else
                            {
                                // The remaining SSL update files (pfx, key and any others in the
                                // list) stay in the temp package; they are neither moved nor
                                // deleted.
                                if (VariableName.SslUpdateFiles.Any(t => file.EndsWith(t)))
                                {
                                    //Do not copy SSL related files
                                    continue;
                                }

                                var destFile = _hostingSystem.PathCombine(architecturePath, fileName);
                                if (applyMove)
                                {
                                    _fileOperation.FileMove(file, destFile);
                                }
                                else
                                {
                                    _fileOperation.FileDelete(file);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure on one of the _postUpdateFiles names is swallowed and the
                            // loop continues. Any other failure sets the out values, logs, and
                            // rethrows.
                            if (!_postUpdateFiles.Contains(fileName))
                            {
                                result = false;
                                packageName = package;
                                _log.Write($"*** Error moving file '{file}' from '{package}' to {architecturePath}");
                                if (ex.Message != null)
                                {
                                    _log.Write(ex.Message);
                                }
                                if (ex.InnerException != null && ex.InnerException.Message != null)
                                {
                                    _log.Write(ex.InnerException.Message);
                                }
                                throw;
                            }
                        }
                    }

                    _log.Write($"Moving files of '{package}' to Installation folder - done.");
                    progressCallback();
                }
            }
            // Every path that sets result to false also rethrows, so a normal return carries the
            // initial value.
            return result;
        }

        /// <summary>
        /// Stops processes running the given executable. The outcome and any exception are only
        /// logged, so a failure here never interrupts the caller.
        /// </summary>
        private void RemoveProcess(string destFile)
        {
            try
            {
                _log.Write($"Remove Process Path:{destFile} => {_hostingSystem.RemoveProcessByFilePath(destFile)}");
            }
            catch (Exception ex)
            {
                _log.Write($"Error to Remove process: {destFile} => {ex}");
            }
        }

        /// <summary>
        /// Runs the package's PowerShell certificate script with the pfx path, its password and the
        /// package folder as named values. It returns false, without running anything, if the key
        /// file or a top-level file ending with the pfx entry is missing.
        /// </summary>
        private bool UpdateCertificate(string tmpDir, string package)
        {
            var sourceSslPath = _hostingSystem.PathCombine(tmpDir, "Packages", package);
            // Only the first top-level file whose name ends with the pfx entry is used;
            // EnumerateFiles returns full paths, so pfxFile is already a full path when it is
            // combined below.
            var pfxFile = Directory.EnumerateFiles(sourceSslPath, "*.*", SearchOption.TopDirectoryOnly)
                .FirstOrDefault(s => s.EndsWith(VariableName.SslUpdateFiles[(int)VariableName.SslUpdateFileIndex.pfx]));
            var keyFile = _hostingSystem.PathCombine(sourceSslPath, VariableName.SslUpdateFiles[(int)VariableName.SslUpdateFileIndex.key]);
            if (!_hostingSystem.FileExist(keyFile))
            {
                _log.Write("ERROR Updating certificate, key file not found");
                return false;
            }
            if (string.IsNullOrWhiteSpace(pfxFile) || !_hostingSystem.FileExist(_hostingSystem.PathCombine(sourceSslPath, pfxFile)))
            {
                _log.Write("ERROR Updating certificate, pfx file not found");
                return false;
            }
            // This resolves to the same key-entry path as keyFile, so the password is read from
            // the key file checked above.
            var pfxPassFile = _hostingSystem.PathCombine(sourceSslPath, VariableName.SslUpdateFiles[(int)VariableName.SslUpdateFileIndex.key]);
            var psShellFile = _hostingSystem.PathCombine(sourceSslPath, VariableName.SslUpdateFiles[(int)VariableName.SslUpdateFileIndex.script]);

            var pass = _hostingSystem.ReadAllText(pfxPassFile);
            var script = _hostingSystem.ReadAllText(psShellFile);

            // These keys are the names the script receives its values under; the service name is
            // fixed to the web server service.
            Dictionary<string, string> commandValues = new Dictionary<string, string>
            {
                {"serviceName", "Fennotra WebServer"},
                {"certificateFile", _hostingSystem.PathCombine(sourceSslPath,pfxFile)},
                {"password", pass },
                {"packageDir", sourceSslPath }
            };

            // The boolean result of the script run is returned as-is; the caller only logs a
            // warning on false.
            return _hostCmdExecuter.ExecutePowerShell(script, commandValues);
        }

        /// <summary>
        /// Looks in the local machine's personal (MY) store. An empty name returns a placeholder
        /// with only Name set, and no match returns null. FindBySubjectName matches by substring,
        /// and validOnly false includes expired or untrusted certificates; the first match wins.
        /// </summary>
        private CertificateInfo GetCertificateDetails(string commonName)
        {
            CertificateInfo certInfo = null;
            if (String.IsNullOrEmpty(commonName))
            {
                return new CertificateInfo() { Name = "Certificate Name Not Specified" };
            }
            X509Store store = new X509Store("MY", StoreLocation.LocalMachine);
            store.Open(OpenFlags.OpenExistingOnly);
            X509Certificate2Collection col = store.Certificates.Find(X509FindType.FindBySubjectName, commonName, false);
            if (col.Count > 0)
            {
                X509Certificate2 sel = col[0];
                certInfo = new CertificateInfo() { Name = commonName, ExpDateTime = sel.GetExpirationDateString() };
                // Reset releases the certificate's resources once its expiry string has been
                // copied.
                sel.Reset();
            }
            store.Close();
            return certInfo;
        }

        /// <summary>
        /// For each application, downloads the update entries that its repository also lists,
        /// extracts the matching archive, and moves the result into the application's folder.
        /// updated is AND-ed over every move, so one failed move makes the result false, but the
        /// remaining applications are still processed.
        /// </summary>
        public bool UpdateApplications(string tmpDir, string updateDir, IEnumerable<AppCodeInfo> applications, IEnumerable<string> updateList, IHostRepoService hostRepoService, IHostZipService hostZipService, Hashtable srvData, Action beforeProgressCallback, Action afterProgressCallback)
        {
            bool updated = true;
            if (applications != null)
            {
                foreach (var app in applications)
                {
                    var repoList = hostRepoService.GetAppRepoList(app.ApplicationCode);
                    if (repoList != null && repoList.Any())
                    {
                        // The filter keeps updateList order, so res.First() below is the first
                        // requested entry the repository offers; it drives the folder name choice.
                        var res = updateList.Where(t => repoList.Contains(t));
                        if (res.Any() && hostRepoService.DownloadRepoFiles(tmpDir, app.ApplicationCode, res))
                        {
                            // Case-insensitive position of the first JA_ in the code, or -1 if
                            // there is none.
                            var prefix = app.ApplicationCode.IndexOf("JA_", StringComparison.CurrentCultureIgnoreCase);
                            string folderName = "Utils";

                            // Folder name derivation: entries starting with Utils keep "Utils";
                            // otherwise JA_ is removed from the code, e.g. JA_WS gives WS, which
                            // becomes WebServer below, and JA_FOO gives FOO.
                            if (!(res.First().ToUpper().StartsWith(folderName.ToUpper())))
                            {
                                folderName = (prefix < 0) ? app.ApplicationCode : app.ApplicationCode.Remove(prefix, "JA_".Length);
                            }



                            // GetFileNameWithoutExtension leaves this literal unchanged because it
                            // has no extension, so the folder name becomes
                            // FennotraTemplateRunnerUtility.
                            folderName = res.First().ToUpper().StartsWith("JONASTEMPLATERUNNERUTILITY")
                                                    ? Path.GetFileNameWithoutExtension("FennotraTemplateRunnerUtility")
                                                    : folderName;

                            folderName = folderName.Equals("WS") ? "WebServer" : folderName;

                            var tmpFolder = Path.Combine(tmpDir, VariableName.PACKAGE_FOLDER, folderName);

                            // The archive is named after the derived folder (e.g. WebServer.7z)
                            // and is decoded with 7zDec.exe taken from the update directory.
                            hostZipService.ExtractZipFiles(tmpDir, _hostingSystem.PathCombine(updateDir, "7zDec.exe"), folderName + ".7z", beforeProgressCallback, afterProgressCallback);

                            // The WS code updates the updater itself and returns at once with that
                            // move's result, so applications listed after it in this call are not
                            // processed.
                            if (app.ApplicationCode.Equals("WS"))
                            {
                                _log.Write("Updating Updater/Uninstaller");
                                return MoveArtifactFromTempToApplicationFolder(tmpFolder,
                                                         VariableName.INSTALLET_UPDATER_DIR,
                                                         beforeProgressCallback,
                                                         afterProgressCallback);
                            }

                            _log.Write("Application folderName " + app.FolderName);

                            // Applications without a FolderName have their archive extracted but
                            // are not moved anywhere.
                            if (!string.IsNullOrWhiteSpace(app.FolderName))
                            {

                                var fileNameSuffix = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
                                // ASPNETCORE_ENVIRONMENT "Production" gives the suffix
                                // ".Production" and the file appsettings.Production.json; unset or
                                // blank leaves the suffix empty, giving appsettings.json.
                                fileNameSuffix = string.IsNullOrWhiteSpace(fileNameSuffix) ? fileNameSuffix : "." + fileNameSuffix;
                                _log.Write("FfileNameSuffix " + fileNameSuffix);

                                // The web server settings are rewritten in the temp package before
                                // the move, so the installed copy already carries the new ports
                                // and certificate.
                                if (app.ApplicationCode == "JA_WS")
                                {
                                    string pathToAppsettingsFile = _hostingSystem.PathCombine(tmpDir, "Packages", "WebServer", "appsettings" + fileNameSuffix + ".json");

                                    _log.Write("PathToAppsettingsFile " + pathToAppsettingsFile);

                                    UpdateWebServerAppSettings(pathToAppsettingsFile, srvData);
                                }


                                var appDir = _hostingSystem.PathCombine(VariableName.FennotraSoftwareDirectory, app.FolderName);
                                if (!_hostingSystem.DirectoryExists(appDir))
                                {
                                    _hostingSystem.CreateDirectory(appDir);
                                }

                                if (app.FolderName == "TemplateRunnerUtility") CheckTemplateRunnerUtilityEnvVariable(appDir);

                                // The non-short-circuiting &= makes sure every move still runs
                                // after an earlier failure.
                                updated &= MoveArtifactFromTempToApplicationFolder(tmpFolder,
                                                     appDir,
                                                     beforeProgressCallback,
                                                     afterProgressCallback);
                            }
                        }
                    }
                }
            }
            return updated;
        }

        /// <summary>
        /// Rewrites the web server appsettings JSON in place from srvData. A missing file is
        /// ignored silently, and a file without AppSettings is only logged. Only HostPort,
        /// HostSPort and SslCertificate are replaced, and each only if it is already present.
        /// </summary>
        private void UpdateWebServerAppSettings(string fileFullName, Hashtable srvData)
        {
            if (File.Exists(fileFullName))
            {
                JavaScriptSerializer json_serializer = new JavaScriptSerializer();
                dynamic json_data;

                using (var file = new StreamReader(fileFullName))
                {

                    string json_string = file.ReadToEnd();

                    // DeserializeObject yields nested dictionaries, which is why the result is
                    // indexed by key below.
                    json_data = json_serializer.DeserializeObject(json_string);


                }
                if (JsonHelper.HasProperty(json_data, "AppSettings"))
                {
                    _log.Write($"Deserialized in UpdateWebServerAppSettings {json_data}");

                    if (JsonHelper.HasProperty(json_data["AppSettings"], "HostPort"))
                    {
                        // srvData values are cast with (string), so a non-string value throws
                        // InvalidCastException and a missing key writes null.
                        json_data["AppSettings"]["HostPort"] = (string)srvData["HttpPort"];
                    }

                    if (JsonHelper.HasProperty(json_data["AppSettings"], "HostSPort"))
                    {
                        json_data["AppSettings"]["HostSPort"] = (string)srvData["HTTPSPort"];
                    }

                    if (JsonHelper.HasProperty(json_data["AppSettings"], "SslCertificate"))
                    {
                        json_data["AppSettings"]["SslCertificate"] = (string)srvData["Certificate"];
                    }

                    string output = json_serializer.Serialize(json_data);

                    // The file is written back pretty-printed via JsonHelper, then the thread
                    // waits a fixed 4 s before returning.
                    File.WriteAllText(fileFullName, JsonHelper.FormatJson(output));
                    System.Threading.Thread.Sleep(4000);
                }
                else
                {
                    _log.Write("Warning AppSettings are not in " + fileFullName);
                }


            }
        }

        /// <summary>
        /// Grants ReadAndExecute on the destination and moves the whole temp folder into it. Any
        /// exception is logged with its inner message and turned into false, so callers see
        /// failures only through the return value; the after callback is not used.
        /// </summary>
        public bool MoveArtifactFromTempToApplicationFolder(string tmpDir, string installationFolder, Action progressCallback, Action after)
        {
            try
            {
                _directoryFileAccessService.GrantDirAccess(installationFolder, FileSystemRights.ReadAndExecute);
                MoveDirectory(tmpDir, installationFolder);
                return true;
            }
            catch (Exception ex)
            {
                _log.Write("Exception to move files from " + tmpDir + " to " + installationFolder + " ::: " + ex.Message + " :::: Inner Exception: " + ex.InnerException?.Message);
                return false;
            }
        }

        /// <summary>
        /// Downloads the WS update entries and extracts both Utils.7z and Common.7z; both
        /// extractions run even if the first one fails. Only then are the packages moved into
        /// updateDir. It returns false if the download or either extraction fails; errors during
        /// the move propagate as exceptions.
        /// </summary>
        public bool UpdateUpdater(string tmpDir,
                                string updateDir,
                                IEnumerable<string> updateList,
                                IHostRepoService hostRepoService,
                                IHostZipService hostZipService,
                                Action beforeProgressCallback,
                                Action afterProgressCallback)
        {
            string packageName = string.Empty;
            var result = hostRepoService.DownloadRepoFiles(tmpDir, "WS", updateList);
            if (result == false) return false;

            bool utilsTmpDir = hostZipService.ExtractZipFiles(tmpDir, _hostingSystem.PathCombine(updateDir, "7zDec.exe"), "Utils.7z", beforeProgressCallback, afterProgressCallback);

            bool commonTmpDir = hostZipService.ExtractZipFiles(tmpDir, _hostingSystem.PathCombine(updateDir, "7zDec.exe"), "Common.7z", beforeProgressCallback, afterProgressCallback);
            if (!utilsTmpDir || !commonTmpDir) return false;
            // The move's boolean result and packageName are not used; only a thrown exception
            // would interrupt this method.
            MovePackagesFromTempToApplicationFolder(tmpDir, updateDir, beforeProgressCallback, out packageName);

            return true;
        }

        /// <summary>
        /// If the current process sees no FennotraTemplateRunnerUtility variable, it is set at
        /// machine level to the utility's exe path in targetFolder. Otherwise any process running
        /// that exe is stopped, followed by a 4 s wait, so its files can be replaced.
        /// </summary>
        private void CheckTemplateRunnerUtilityEnvVariable(string targetFolder)
        {
            var truPath = _hostingSystem.PathCombine(targetFolder, "TemplateRunnerUtility.exe");

            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("FennotraTemplateRunnerUtility")))
            {
                _log.Write($"Adding Environment Variable for {VariableName.TEMPLATE_RUNNER_UTILITY_NAME}");
                Environment.SetEnvironmentVariable("FennotraTemplateRunnerUtility", truPath, EnvironmentVariableTarget.Machine);
            }
            else
            {
                _log.Write($" Stopping {VariableName.TEMPLATE_RUNNER_UTILITY_EXE} process running in the system ");
                RemoveProcess(truPath);
                Thread.Sleep(4000);
            }
        }
    }
}
