/*
 * Appends timestamped lines to a log file, using the hosting system for directory checks and the
 * clock, and the file operation for writing.
 */
using System;
using IHostingSystem = Fennotra.WebserverSetup.Shared.Services.Interfaces.IHostingSystem;
using IFileOperation = Fennotra.WebserverSetup.Shared.Services.Interfaces.IFileOperation;

namespace Fennotra.WebserverSetup.Shared.Services.Log
{
    public class Log : ILog
    {
        private readonly IHostingSystem _hostingSystem;
        private readonly IFileOperation _fileOperation;
        public Log(IHostingSystem hostingSystem, IFileOperation fileOperation, string logFilePath)
        {
            _hostingSystem = hostingSystem;
            _fileOperation = fileOperation;
            LogFileName = logFilePath;
        }

        public string LogFileName { get; }

        /// <summary>
        /// Does nothing when the path is null or blank. Otherwise it creates the log's directory if
        /// missing and appends one line: the current time as yyyy-MM-dd HH:mm:ss, a space, the text
        /// and a newline.
        /// </summary>
        public void Write(string txt)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(LogFileName))
                {
                    var path = _hostingSystem.GetDirectoryName(LogFileName);
                    if (!_hostingSystem.DirectoryExists(path))
                    {
                        _hostingSystem.CreateDirectory(path);
                    }
                    var text = _hostingSystem.GetDateTimeNow().ToString("yyyy-MM-dd HH:mm:ss");
                    _fileOperation.AppendToFile(LogFileName, text + " " + txt + Environment.NewLine);
                }
            }
            catch (Exception e)
            {
                // A failure in creating the folder or appending is not rethrown; the exception and
                // the original text go to the Application event log instead.
                _hostingSystem.WriteToEventViewer("Application", "WebServer/Installer", e, txt);
            }
        }
    }
}
