/*
 * Remote application repository access: listing repository files for one or many apps, downloading
 * them to a path, fetching application codes, reporting crashes, and sending web server status.
 */
using Fennotra.WebserverSetup.Shared.Models;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fennotra.WebserverSetup.Shared.Services.Interfaces
{
    public interface IHostRepoService
    {
        IEnumerable<string> GetAppRepoList(string appName);
        IEnumerable<string> GetAllAppRepoList(IList<string> appNames);
        /// <summary>
        /// The single-app download returns a bool, while DownloadAllRepoFiles covers several apps
        /// and returns nothing.
        /// </summary>
        bool DownloadRepoFiles(string path, string appName, IEnumerable<string> files);
        void DownloadAllRepoFiles(string path, IList<string> appNames, IEnumerable<string> files);
        List<AppCodeInfo> GetApplicationCodes();
        List<string> GetDefaultApplicationCodes();
        void ReportCrash(int crashCount, string accountCode);
        /// <summary>
        /// Async, giving a string once the download finishes.
        /// </summary>
        Task<string> DownloadJcommSetup(string fileName);
        Task WebServerStatusUpdate(string accountCode, string jsonBody);
        string GetRepositoryListContent(string appCode);
        string GetArtifactContent(string appCode);
    }
}
