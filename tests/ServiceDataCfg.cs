using System;
using System.IO;
using Xunit;

namespace Fennotra.WebserverSetup.Shared.Tests
{
    /// <summary>The one ServiceData.cfg that GetConfiguration reads; tests that write it run one at a time.</summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class ServiceDataCfg
    {
        public const string Name = "ServiceData.cfg";

        /// <summary>
        /// One machine-wide file under CommonApplicationData, shared by every test in the process.
        /// </summary>
        public static string Path => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), VariableName.DATACFGPATH);

        public static void Write(params string[] lines)
        {
            // Replaces the whole file, so nothing from an earlier test remains.
            File.WriteAllLines(Path, lines);
        }
    }
}
