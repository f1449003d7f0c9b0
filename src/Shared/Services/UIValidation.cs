using System;
using System.IO;
using System.Linq;
using Fennotra.WebserverSetup.Shared.Services.Interfaces;
using Fennotra.WebserverSetup.Shared.Services.Log;

namespace Fennotra.WebserverSetup.Shared.Services
{
    public class UIValidation : IUIValidation
    {
        private readonly IHostingSystem _hostingSystem;
        private readonly ILog _log;

        public UIValidation(IHostingSystem hostingSystem, ILog log)
        {
            _hostingSystem = hostingSystem;
            _log = log;
        }

        /// <summary>
        /// A folder qualifies only when it exists, is named "data" in any letter case, and its
        /// parent directory holds sbbwin.exe. For example, C:\App\Data with C:\App\sbbwin.exe
        /// passes. Any exception is logged and yields false.
        /// </summary>
        public bool IsFennotraDirectory(string folderPath)
        {
            try
            {
                // A missing folder returns false without writing a log entry.
                if(!_hostingSystem.DirectoryExists(folderPath)) return false;
                if (!string.Equals(_hostingSystem.GetDirectoryInformation(folderPath).Name, "data", StringComparison.OrdinalIgnoreCase))
                {
                    _log.Write("Data folder is not in the path " + folderPath);
                    return false;
                }
                var currDirInfo = _hostingSystem.GetParentDirectoryInformation(folderPath);
                // A root path has no parent directory, so it cannot pass.
                if (currDirInfo == null)
                {
                    _log.Write("The path " + folderPath + " don't have parent directory");
                    return false;
                }
                var validation =  _hostingSystem.GetFiles(currDirInfo).Any(t => string.Equals(t.Name, "sbbwin.exe", StringComparison.OrdinalIgnoreCase));
                if (!validation)
                {
                    _log.Write("sbbwin.exe file is not in parent directory of " + folderPath + " path.");
                }
                return validation;
            }
            catch (Exception e)
            {
                _log.Write("Error to validate Fennotra Directory: " + e.Message);
                return false;
            }
        }
    }
}
