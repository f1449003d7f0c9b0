using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Fennotra.WebserverSetup.Shared.Enums;
using Fennotra.WebserverSetup.Shared.Models;
using Fennotra.WebserverSetup.Shared.Properties;
using Fennotra.WebserverSetup.Shared.Services.Interfaces;
using Fennotra.WebserverSetup.Shared.Services.Log;
using Fennotra.WebserverSetup.Shared.Utilities;

namespace Fennotra.WebserverSetup.Shared.Services
{
    public class HostRepoService : HostServiceBase, IHostRepoService
    {
        private readonly ILog _log;
        private readonly IHostingSystem _hostingSystem;
        private readonly ISerializer _serializer;
        private readonly string _webApi;

        public HostRepoService(string variableName, ILog log, IHostingSystem hostingSystem)
            : base(variableName)
        {
            _log = log;
            _hostingSystem = hostingSystem;
            _serializer = SerializerFactory.Create();
            var envApi = Environment.GetEnvironmentVariable(VariableName.API_ENV_VARIABLE);
            _webApi = string.IsNullOrWhiteSpace(envApi) ? Settings.Default.WEBAPIURL : envApi;
        }

        public IEnumerable<string> GetAppRepoList(string appName)
        {
            var content = GetRepositoryListContent(appName);
            if (content == null)
            {
                return null;
            }
            return content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Trim())
                .Where(t => t.Length > 0)
                .ToList();
        }

        public IEnumerable<string> GetAllAppRepoList(IList<string> appNames)
        {
            return appNames.SelectMany(t => GetAppRepoList(t) ?? Enumerable.Empty<string>()).Distinct().ToList();
        }

        public bool DownloadRepoFiles(string path, string appName, IEnumerable<string> files)
        {
            try
            {
                if (!_hostingSystem.DirectoryExists(path))
                {
                    _hostingSystem.CreateDirectory(path);
                }
                using (var wc = CreateClient(null))
                {
                    foreach (var file in files)
                    {
                        _log.Write($"Downloading {file} of {appName}");
                        var content = wc.UploadData(RepositoryUri(file), GetRequestBody(appName));
                        System.IO.File.WriteAllBytes(_hostingSystem.PathCombine(path, file), content);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                _log.Write($"Could not download repository files of {appName}: " + e.Message);
                return false;
            }
        }

        public void DownloadAllRepoFiles(string path, IList<string> appNames, IEnumerable<string> files)
        {
            foreach (var appName in appNames)
            {
                var repoList = GetAppRepoList(appName);
                if (repoList != null)
                {
                    DownloadRepoFiles(path, appName, files.Where(t => repoList.Contains(t)));
                }
            }
        }

        public List<AppCodeInfo> GetApplicationCodes()
        {
            try
            {
                using (var wc = CreateClient(null))
                {
                    var request = new AppInstallerRequest
                    {
                        ApplicationName = VariableName.APPLICATION,
                        RequestingAppCode = VariableName.APPLICATION_CODE_PREFIX + AppCode.WS,
                        Mode = AppEnv,
                        Token = VariableName.GETREPO_TOKEN
                    };
                    var response = wc.UploadString($"{_webApi}/repository/applications", _serializer.Serialize(request));
                    return _serializer.Deserialize<List<AppCodeInfo>>(response);
                }
            }
            catch (Exception e)
            {
                _log.Write("Could not get application codes: " + e.Message);
                return new List<AppCodeInfo>();
            }
        }

        public List<string> GetDefaultApplicationCodes()
        {
            return GetApplicationCodes().Where(t => !t.IsCustomerApplication).Select(t => t.ApplicationCode).ToList();
        }

        public void ReportCrash(int crashCount, string accountCode)
        {
            try
            {
                using (var wc = CreateClient(accountCode))
                {
                    var request = new { AccountCode = accountCode, CrashCount = crashCount, Mode = AppEnv };
                    wc.UploadString($"{_webApi}/webserver/crash", _serializer.Serialize(request));
                    _log.Write($"Reported crash {crashCount} of account {accountCode}");
                }
            }
            catch (Exception e)
            {
                _log.Write("Could not report crash: " + e.Message);
            }
        }

        public async Task<string> DownloadJcommSetup(string fileName)
        {
            var filePath = _hostingSystem.PathCombine(_hostingSystem.GetTempPath(), fileName);
            try
            {
                using (var wc = CreateClient(null))
                {
                    var content = await wc.UploadDataTaskAsync(RepositoryUri(fileName), GetRequestBody("JCOMM"));
                    System.IO.File.WriteAllBytes(filePath, content);
                }
                return filePath;
            }
            catch (Exception e)
            {
                _log.Write($"Could not download {fileName}: " + e.Message);
                return null;
            }
        }

        public async Task WebServerStatusUpdate(string accountCode, string jsonBody)
        {
            try
            {
                using (var wc = CreateClient(accountCode))
                {
                    await wc.UploadStringTaskAsync($"{_webApi}/{VariableName.WEB_SERVER_STATUS_UPDATE}", jsonBody);
                }
            }
            catch (Exception e)
            {
                _log.Write("Could not update web server status: " + e.Message);
            }
        }

        public string GetRepositoryListContent(string appCode)
        {
            return GetRepositoryFileContent(appCode, VariableName.REPOSITORY_LIST);
        }

        public string GetArtifactContent(string appCode)
        {
            return GetRepositoryFileContent(appCode, "artifact.json");
        }

        private string GetRepositoryFileContent(string appCode, string fileName)
        {
            try
            {
                using (var wc = CreateClient(null))
                {
                    return Encoding.UTF8.GetString(wc.UploadData(RepositoryUri(fileName), GetRequestBody(appCode)));
                }
            }
            catch (Exception e)
            {
                _log.Write($"Could not get {fileName} of {appCode}: " + e.Message);
                return null;
            }
        }

        private string RepositoryUri(string fileName)
        {
            return $"{_webApi}/repository/{Uri.EscapeDataString(fileName)}";
        }

        private byte[] GetRequestBody(string appCode)
        {
            var request = new ApplicationRequestModel
            {
                app = appCode,
                mode = AppEnv,
                token = VariableName.GETREPO_TOKEN
            };
            return Encoding.UTF8.GetBytes(_serializer.Serialize(request));
        }

        private WebClient CreateClient(string accountCode)
        {
            var wc = new WebClient();
            wc.Headers[HttpRequestHeader.ContentType] = "application/json";
            if (accountCode != null)
            {
                wc.Headers.Add(VariableName.HEADER_KEY_HYBRID, Utilities.Utilities.Md5GenerateHash(accountCode));
            }
            return wc;
        }
    }
}
