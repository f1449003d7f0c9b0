/*
 * Launches a Python script from the repository's stubs folder, passing 0 and then the given
 * arguments, and takes the port from the first line the script prints. Also provides the
 * repository root and fresh temp folders for the other helpers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace Fennotra.WebserverSetup.Shared.Tests
{
    /// <summary>Starts a stand-in from stubs/ on a free port of 127.0.0.1 and stops it when disposed.</summary>
    public sealed class StubProcess : IDisposable
    {
        private readonly Process _process;

        public StubProcess(string script, params string[] args)
        {
            _process = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"\"{Path.Combine(RepoRoot(), "stubs", script)}\" 0 " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // ReadLine returns null when output closes before any line, and that is reported as a
            // failed start.
            var line = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException(script + " did not start");
            // The port is the text after the last space, so "listening on 40123" gives 40123.
            Port = int.Parse(line.Substring(line.LastIndexOf(' ') + 1));
        }

        public int Port { get; }

        /// <summary>
        /// CallerFilePath supplies this source file's path at compile time, and two parent steps
        /// from tests/Stubs.cs lead to the folder that holds tests.
        /// </summary>
        public static string RepoRoot([CallerFilePath] string file = "")
        {
            return Path.GetDirectoryName(Path.GetDirectoryName(file));
        }

        public static string NewFolder()
        {
            // Each call makes a new GUID-named folder under fennotra-tests in the temp folder.
            var folder = Path.Combine(Path.GetTempPath(), "fennotra-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                _process.Kill();
            }
            _process.Dispose();
        }
    }
}
