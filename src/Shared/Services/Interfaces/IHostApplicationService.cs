/*
 * Moves packages or artifacts from a temp folder into the installation folder, moves directories,
 * reports web server status, and updates applications and the updater. Several members take Action
 * callbacks supplied by the caller, and the update methods take the repo and zip services as
 * arguments.
 */
using Fennotra.WebserverSetup.Shared.Models;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Fennotra.WebserverSetup.Shared.Services.Interfaces
{
    public interface IHostApplicationService
    {
        /// <summary>
        /// Reports success as a bool and gives the package name through the out parameter.
        /// </summary>
        bool MovePackagesFromTempToApplicationFolder(string tmpDir, string installationFolder, Action progressCallback, out string packageName);
        void MoveDirectory(string src, string dest);
        ApplicationEnvironment GetWebServerStatus(string appDir, string certName);
        /// <summary>
        /// Needs the application list, the names to update, the repo and zip services, the service
        /// data Hashtable, and before and after callbacks all passed in.
        /// </summary>
        bool UpdateApplications(string tmpDir, string updateDir, IEnumerable<AppCodeInfo> applications, IEnumerable<string> updateList, IHostRepoService hostRepoService, IHostZipService hostZipService, Hashtable srvData, Action beforeProgressCallback, Action afterProgressCallback);
        bool MoveArtifactFromTempToApplicationFolder(string tmpDir, string installationFolder, Action progressCallback, Action after);
        bool UpdateUpdater(string tmpDir, string updateDir, IEnumerable<string> updateList, IHostRepoService hostRepoService, IHostZipService hostZipService,
            Action beforeProgressCallback, Action afterProgressCallback);
    }
}
