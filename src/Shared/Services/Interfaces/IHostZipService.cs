/*
 * Extracts archives into a directory, taking before and after progress callbacks and reporting
 * success as a bool.
 */
using System;
using System.IO.Compression;

namespace Fennotra.WebserverSetup.Shared.Services.Interfaces
{
    public interface IHostZipService
    {
        bool ExtractFiles(string directory, string appDir, Action beforeProgressCallback, Action afterProgressCallback);
        bool ExtractZipFiles(string directory, string zipFullName, string packageName, Action beforeProgressCallback, Action afterProgressCallback);
    }
}
