/*
 * Puts file system queries, the current time, event log writes, process start and stop, version
 * lookups and password generation behind one interface, mostly mirroring System.IO calls with the
 * same parameter shapes.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Fennotra.WebserverSetup.Shared.Services.Interfaces
{
    public interface IHostingSystem
    {
        bool DirectoryExists(string folder);
        bool FileExist(string filePath);
        DirectoryInfo GetDirectoryInformation(string folder);
        DirectoryInfo GetParentDirectoryInformation(string folder);
        /// <summary>
        /// The GetFiles overloads follow Directory.GetFiles with path, then pattern, then
        /// SearchOption; the DirectoryInfo form yields FileInfo objects instead of strings.
        /// </summary>
        IEnumerable<FileInfo> GetFiles(DirectoryInfo di);
        string[] GetFiles(string path);
        string[] GetFiles(string path, string searchPattern);
        string[] GetFiles(string path, string searchPattern, SearchOption searchOption);
        string GetDirectoryName(string pathname);
        string[] GetDirectories(string path);
        string[] GetDirectories(string path, string searchPattern, SearchOption searchOption); 
        void CreateDirectory(string directoryName);
        void DeleteDirectory(string path, bool recursive);
        /// <summary>
        /// Time is read through the interface, so the implementation decides which clock it
        /// reports.
        /// </summary>
        DateTime GetDateTimeNow();
        /// <summary>
        /// Takes the event log name, the source, an exception and extra text in one call.
        /// </summary>
        void WriteToEventViewer(string eventViewerLogName, string source, Exception exception, string informationText);
        string GetFileName(string fileName);
        string PathCombine(params string[] paths);
        string GetTempPath();
        void StartProcessHidden(string cmd, string args, string workingDir);
        string ReadAllText(string filePath);
        string RemoveProcessByFilePath(string exeFilePath);
        string GetFileVersion(string fileName);
        string GetDotNetVersion();
        string GeneratePassword(int length);
    }
}
