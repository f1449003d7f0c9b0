using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Fennotra.WebserverSetup.Shared.Services.Interfaces;
using Microsoft.Win32;

namespace Fennotra.WebserverSetup.Shared.Services
{
    public class HostingSystem : IHostingSystem
    {
        private const string PASSWORD_CHARS = "abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        private const string NDP_KEY = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\";

        public bool DirectoryExists(string folder)
        {
            return Directory.Exists(folder);
        }

        public bool FileExist(string filePath)
        {
            return File.Exists(filePath);
        }

        public DirectoryInfo GetDirectoryInformation(string folder)
        {
            return new DirectoryInfo(folder);
        }

        public DirectoryInfo GetParentDirectoryInformation(string folder)
        {
            return Directory.GetParent(folder);
        }

        public IEnumerable<FileInfo> GetFiles(DirectoryInfo di)
        {
            return di.GetFiles();
        }

        public string[] GetFiles(string path)
        {
            return Directory.GetFiles(path);
        }

        public string[] GetFiles(string path, string searchPattern)
        {
            return Directory.GetFiles(path, searchPattern);
        }

        public string[] GetFiles(string path, string searchPattern, SearchOption searchOption)
        {
            return Directory.GetFiles(path, searchPattern, searchOption);
        }

        public string GetDirectoryName(string pathname)
        {
            return Path.GetDirectoryName(pathname);
        }

        public string[] GetDirectories(string path)
        {
            return Directory.GetDirectories(path);
        }

        public string[] GetDirectories(string path, string searchPattern, SearchOption searchOption)
        {
            return Directory.GetDirectories(path, searchPattern, searchOption);
        }

        public void CreateDirectory(string directoryName)
        {
            Directory.CreateDirectory(directoryName);
        }

        public void DeleteDirectory(string path, bool recursive)
        {
            Directory.Delete(path, recursive);
        }

        public DateTime GetDateTimeNow()
        {
            return DateTime.Now;
        }

        public void WriteToEventViewer(string eventViewerLogName, string source, Exception exception, string informationText)
        {
            try
            {
                if (!EventLog.SourceExists(source))
                {
                    EventLog.CreateEventSource(source, eventViewerLogName);
                }
                EventLog.WriteEntry(source, informationText + Environment.NewLine + exception, EventLogEntryType.Error);
            }
            catch
            {
                // The event log is the last place a failure can be told; nothing is left to tell this one to.
            }
        }

        public string GetFileName(string fileName)
        {
            return Path.GetFileName(fileName);
        }

        public string PathCombine(params string[] paths)
        {
            return Path.Combine(paths);
        }

        public string GetTempPath()
        {
            return Path.GetTempPath();
        }

        public void StartProcessHidden(string cmd, string args, string workingDir)
        {
            var startInfo = new ProcessStartInfo(cmd, args)
            {
                WorkingDirectory = workingDir ?? string.Empty,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            Process.Start(startInfo)?.Dispose();
        }

        public string ReadAllText(string filePath)
        {
            return File.ReadAllText(filePath);
        }

        public string RemoveProcessByFilePath(string exeFilePath)
        {
            var removed = new List<int>();
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    if (string.Equals(process.MainModule?.FileName, exeFilePath, StringComparison.OrdinalIgnoreCase))
                    {
                        process.Kill();
                        process.WaitForExit();
                        removed.Add(process.Id);
                    }
                }
                catch (Exception)
                {
                    // A process whose module cannot be read is not the one asked for.
                }
            }
            return removed.Any() ? "removed process " + string.Join(", ", removed) : "no process found";
        }

        public string GetFileVersion(string fileName)
        {
            return FileVersionInfo.GetVersionInfo(fileName).FileVersion;
        }

        public string GetDotNetVersion()
        {
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(NDP_KEY))
            {
                var release = key?.GetValue("Release") as int?;
                return ToDotNetRelease(release ?? 0).ToString();
            }
        }

        public string GeneratePassword(int length)
        {
            var bytes = new byte[length];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            return new string(bytes.Select(b => PASSWORD_CHARS[b % PASSWORD_CHARS.Length]).ToArray());
        }

        private static DotNetRelease ToDotNetRelease(int release)
        {
            if (release >= 528040) return DotNetRelease.NET48;
            if (release >= 461808) return DotNetRelease.NET472;
            if (release >= 461308) return DotNetRelease.NET471;
            if (release >= 460798) return DotNetRelease.NET47;
            if (release >= 394802) return DotNetRelease.NET462;
            if (release >= 394254) return DotNetRelease.NET461;
            if (release >= 393295) return DotNetRelease.NET46;
            if (release >= 379893) return DotNetRelease.NET452;
            if (release >= 378675) return DotNetRelease.NET451;
            if (release >= 378389) return DotNetRelease.NET45;
            return DotNetRelease.NOTFOUND;
        }
    }
}
