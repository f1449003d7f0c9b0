using System;
using System.IO;
using Fennotra.WebserverSetup.Shared.DBRepository;
using Fennotra.WebserverSetup.Shared.Services;
using Fennotra.WebserverSetup.Shared.Services.Log;

namespace Fennotra.WebserverSetup.Shared.Tests
{
    /// <summary>The SQL Server stand-in with its administrator sa and the given databases, and the library wired to it as a caller wires it.</summary>
    public sealed class SqlServer : IDisposable
    {
        public const string AdminPassword = "Adm1n!pass";

        private readonly StubProcess _stub;

        public SqlServer(params string[] databases)
        {
            // The database names reach the script as one space-separated string, so ("a", "b")
            // becomes "a b".
            _stub = new StubProcess("sqlserver/sqlserver.py", "sa", AdminPassword, string.Join(" ", databases));
            Log = LogFactory.Create(Path.Combine(StubProcess.NewFolder(), "sql.log"));
        }

        /// <summary>
        /// Host and port are joined with a comma, as SQL Server server names are written.
        /// </summary>
        public string Server => "127.0.0.1," + _stub.Port;

        public ILog Log { get; }

        /// <summary>
        /// Returns an empty string until the log file exists.
        /// </summary>
        public string LogText => File.Exists(Log.LogFileName) ? File.ReadAllText(Log.LogFileName) : "";

        public DataRepositoryHandler Handler(string database, string user = "sa", string password = AdminPassword)
        {
            return new DataRepositoryHandler(new DBConnectionFactory(Server, database, user, password), new WSDataReaderHandlerUtility(), Log);
        }

        public DataRepositoryService Service(string database, string user = "sa", string password = AdminPassword)
        {
            return new DataRepositoryService(Handler(database, user, password), new HostingSystem(), Log);
        }

        public void Dispose()
        {
            _stub.Dispose();
        }
    }
}
