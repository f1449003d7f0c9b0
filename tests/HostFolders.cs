using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Fennotra.WebserverSetup.Shared.Tests
{
    /// <summary>
    /// A fresh current folder for the host tests: on Mono ProgramFiles is empty, so the code's
    /// "Fennotra Software Applications" folders land below it. Tests that change it run one at a time.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public sealed class HostFolders
    {
        public const string Name = "HostFolders";

        public HostFolders()
        {
            // Sets the process-wide current folder. That is why the collection disables parallel
            // runs.
            Root = StubProcess.NewFolder();
            Environment.CurrentDirectory = Root;
            // Puts stubs/bin first, so programs there win over same-named ones. ":" is the Unix
            // PATH separator.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(StubProcess.RepoRoot(), "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        public string Root { get; }

        public string Applications => Path.Combine(Root, "Fennotra Software Applications");

        public string Write(string relativePath, string content = "")
        {
            var path = Path.Combine(Root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        public static void Run(string cmd, string args, string workingDir = null)
        {
            // A null working folder becomes empty, which starts the process in the current folder.
            var startInfo = new ProcessStartInfo(cmd, args) { UseShellExecute = false, WorkingDirectory = workingDir ?? string.Empty };
            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
                // Any non-zero exit fails the calling test.
                Assert.Equal(0, process.ExitCode);
            }
        }

        /// <summary>Adds a new self-signed certificate, named once for this run, to the LocalMachine My store with Mono's certmgr.</summary>
        public X509Certificate2 AddCertificate(string name, out string commonName)
        {
            // The GUID makes the name unique, so a lookup never finds a certificate left by an
            // earlier run.
            commonName = $"{name}-{Guid.NewGuid():N}.fennotra.local";
            var cer = Path.Combine(Root, commonName + ".cer");
            // -nodes leaves the key unencrypted. The .cer is written in DER with a 30-day
            // validity.
            Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN={commonName} -keyout \"{cer}.key\" -outform DER -out \"{cer}\"");
            // -m adds to the machine store rather than the user's.
            Run("certmgr", $"-add -c -m My \"{cer}\"");
            // Windows store names ignore case, Mono's folders don't: the code opens "MY" as well as StoreName.My.
            var stores = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ".mono", "certs");
            // Linked only once. A second ln would fail, and Run asserts exit code 0.
            if (!Directory.Exists(Path.Combine(stores, "MY")))
            {
                Run("ln", "-s My MY", stores);
            }
            return new X509Certificate2(cer);
        }
    }
}
