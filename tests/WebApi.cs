using System;
using System.IO;
using Xunit;

namespace Fennotra.WebserverSetup.Shared.Tests
{
    /// <summary>The web API stand-in, with FennotraWebApi pointing this process at it; tests that use it run one at a time.</summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public sealed class WebApi : IDisposable
    {
        public const string Name = "FennotraWebApi";

        private readonly StubProcess _stub;

        public WebApi()
        {
            DataFolder = StubProcess.NewFolder();
            _stub = new StubProcess("webapi/webapi.py", DataFolder);
            // This setting is process-wide, which is why the collection turns off parallel runs.
            Environment.SetEnvironmentVariable(VariableName.API_ENV_VARIABLE, $"http://127.0.0.1:{_stub.Port}");
        }

        public string DataFolder { get; }

        public string Received => File.Exists(Path.Combine(DataFolder, "received.jsonl")) ? File.ReadAllText(Path.Combine(DataFolder, "received.jsonl")) : "";

        public void AddFile(string relativePath, string content)
        {
            var path = Path.Combine(DataFolder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        public void Dispose()
        {
            _stub.Dispose();
        }
    }
}
