using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Fennotra.WebserverSetup.Shared.Services.Interfaces;
using Fennotra.WebserverSetup.Shared.Services.Log;

namespace Fennotra.WebserverSetup.Shared.Services
{
    public class HostZipService : IHostZipService
    {
        private readonly ILog _log;

        public HostZipService(ILog log)
        {
            _log = log;
        }

        public bool ExtractFiles(string directory, string appDir, Action beforeProgressCallback, Action afterProgressCallback)
        {
            beforeProgressCallback?.Invoke();
            try
            {
                var root = Path.GetFullPath(appDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                foreach (var zipFile in Directory.GetFiles(directory, "*.zip"))
                {
                    using (var archive = ZipFile.OpenRead(zipFile))
                    {
                        foreach (var entry in archive.Entries)
                        {
                            var target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                            if (!target.StartsWith(root))
                                throw new IOException($"{entry.FullName} of {zipFile} is outside {appDir}");
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            if (entry.Name.Length > 0)
                                entry.ExtractToFile(target, true);
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                _log.Write($"Error to extract files of {directory} into {appDir}: " + e.Message);
                return false;
            }
            finally
            {
                afterProgressCallback?.Invoke();
            }
        }

        public bool ExtractZipFiles(string directory, string zipFullName, string packageName, Action beforeProgressCallback, Action afterProgressCallback)
        {
            beforeProgressCallback?.Invoke();
            try
            {
                var startInfo = new ProcessStartInfo(zipFullName, $"x \"{packageName}\"")
                {
                    WorkingDirectory = directory,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (var process = Process.Start(startInfo))
                {
                    process.WaitForExit();
                    _log.Write($"Extracted {packageName} into {directory} => exit code {process.ExitCode}");
                    return process.ExitCode == 0;
                }
            }
            catch (Exception e)
            {
                _log.Write($"Error to extract {packageName} with {zipFullName}: " + e.Message);
                return false;
            }
            finally
            {
                afterProgressCallback?.Invoke();
            }
        }
    }
}
