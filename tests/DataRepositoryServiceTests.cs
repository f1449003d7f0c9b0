using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using Fennotra.WebserverSetup.Shared.Models;
using Xunit;

namespace Fennotra.WebserverSetup.Shared.Tests
{
    public class DataRepositoryServiceTests
    {
        private const string Role = VariableName.FennotraAppSqlExecutorRole;

        /// <summary>
        /// Each script gets a fresh folder so file names never collide between tests.
        /// </summary>
        private static string Script(string name, string content)
        {
            var path = Path.Combine(StubProcess.NewFolder(), name);
            File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void AppSqlUserIsCreatedWithAGeneratedPasswordAndJoinsTheRole()
        {
            using (var sql = new SqlServer("FennotraData", "FennotraBoard"))
            {
                var data = sql.Service("FennotraData");
                var board = sql.Service("FennotraBoard");
                Assert.True(data.ExecuteNonSqlQuery("CREATE TABLE Jobs (Id int); INSERT INTO Jobs VALUES (1)", null));
                Assert.True(board.ExecuteNonSqlQuery("CREATE TABLE Boards (Id int); INSERT INTO Boards VALUES (1)", null));
                board.ExecuteNonSqlQuery("CREATE SCHEMA FieldTimeReportingArchive", null);
                board.ExecuteNonSqlQuery("CREATE TABLE FieldTimeReportingArchive.Shifts (Id int)", null);

                // An empty password asks for a generated one of SqlPasswordLength characters;
                // logging in with it proves the login exists.
                var password = data.CreateFennotraAppSqlUser(VariableName.FennotraAppSqlUser, "", Role, "FennotraData");

                Assert.Equal(VariableName.SqlPasswordLength, password.Length);
                Assert.True(sql.Service("FennotraData", VariableName.FennotraAppSqlUser, password).DataBaseExists("FennotraData"));
                Assert.True(data.SqlUserExist(VariableName.FennotraAppSqlUser, Role));
                Assert.False(data.SqlUserExist("someoneelse", Role));
                Assert.False(data.SqlUserExist(VariableName.FennotraAppSqlUser, "db_other"));
                // The user was created through FennotraData only, so this checks it was also added
                // to FennotraBoard with the role.
                Assert.True(board.SqlUserExist(VariableName.FennotraAppSqlUser, Role));
                Assert.True(board.GrantSqlRoleForExecutor(Role));
                Assert.True(board.CreateFennotraAppSqlUserInDatabase("FennotraBoard", VariableName.FennotraAppSqlUser, Role));

                // Passing a password resets an existing login, and the quote checks that the value
                // is escaped.
                Assert.Equal("N3w'pass", data.CreateFennotraAppSqlUser(VariableName.FennotraAppSqlUser, "N3w'pass", Role, "FennotraData"));
                Assert.True(sql.Service("FennotraData", VariableName.FennotraAppSqlUser, "N3w'pass").DataBaseExists("FennotraData"));
                // Pooled connections keyed by the old connection string would still open without
                // re-authenticating, so pools are cleared before checking that the old password is
                // refused.
                System.Data.SqlClient.SqlConnection.ClearAllPools();
                Assert.False(sql.Service("FennotraData", VariableName.FennotraAppSqlUser, password).DataBaseExists("FennotraData"));
            }
        }

        [Fact]
        public void AppSqlUserInADatabaseWithoutTablesGrantsNothingAndReportsFailure()
        {
            using (var sql = new SqlServer("Empty"))
            {
                var empty = sql.Service("Empty");

                // With no tables nothing can be granted, so an empty password string and false are
                // returned even though the user is created.
                Assert.Equal("", empty.CreateFennotraAppSqlUser(VariableName.FennotraAppSqlUser, "pw", Role, null));
                Assert.False(empty.GrantSqlRoleForExecutor(Role));
                Assert.True(empty.SqlUserExist(VariableName.FennotraAppSqlUser, Role));
            }
        }

        [Fact]
        public void ServerFactsComeFromTheServer()
        {
            using (var sql = new SqlServer("FennotraData", "Payroll"))
            {
                var data = sql.Service("FennotraData");

                Assert.True(data.DataBaseExists("Payroll"));
                Assert.False(data.DataBaseExists("Missing"));
                Assert.Equal(new[] { "FennotraData", "Payroll" }, data.GetDatabases());
                Assert.Equal(new Version(15, 0, 2000, 5), data.GetSqlVersion());
                // Without _VersionHistory the version is 0, and without zzProfile any code counts
                // as an initial installation.
                Assert.Equal(0, data.GetLatestSqlVersionHistory("dbo"));
                Assert.True(data.IsInitInstallation("JA_FT"));

                // Batches are split on GO lines regardless of case, as the lowercase "go" shows.
                Assert.True(data.ExecSqlScripts(Script("history.sql",
                    "CREATE TABLE _VersionHistory (Version int, TargetSchema varchar(50))\nGO\n" +
                    "INSERT INTO _VersionHistory VALUES (3, 'dbo'), (5, 'dbo'), (9, 'other')\ngo\n" +
                    "CREATE TABLE zzProfile (Name varchar(50), Value varchar(500))\nGO\n" +
                    "INSERT INTO zzProfile VALUES ('JA_FT', '0'), ('JA_WS', '1')\n")));

                // The highest version per schema is used: dbo has 3 and 5, so 5; the 9 belongs to
                // "other".
                Assert.Equal(5, data.GetLatestSqlVersionHistory("dbo"));
                Assert.Equal(0, data.GetLatestSqlVersionHistory("none"));
                // '0' means initial installation; '1' or a missing row means not initial.
                Assert.True(data.IsInitInstallation("JA_FT"));
                Assert.False(data.IsInitInstallation("JA_WS"));
                Assert.False(data.IsInitInstallation("JA_EBI"));
            }
        }

        [Fact]
        public void ScriptsOfTheAppCodeRunThroughTheInstalledProcedure()
        {
            using (var sql = new SqlServer("FennotraData"))
            {
                var data = sql.Service("FennotraData");
                // The apostrophe in the folder name and the space and quote in the password check
                // quoting when paths and credentials are handed to the procedure.
                var folder = Directory.CreateDirectory(Path.Combine(StubProcess.NewFolder(), "Crew's scripts")).FullName;
                data.ExecuteNonSqlQuery("CREATE LOGIN deployer WITH PASSWORD = 'Dep loy''s'; CREATE USER deployer FOR LOGIN deployer", null);
                File.WriteAllText(Path.Combine(folder, "JA_FT_001.sql"), "CREATE TABLE Crew (Name varchar(20))\nGO\nINSERT INTO Crew VALUES ('ann')\nGO\n");
                // File names match the app code regardless of case, and the JA_WS script must not
                // run: once the three expected rows are deleted, a second delete finds nothing.
                File.WriteAllText(Path.Combine(folder, "ja_ft_002.sql"), "INSERT INTO Crew VALUES ('bob'), ('cy')\n");
                File.WriteAllText(Path.Combine(folder, "JA_WS_001.sql"), "INSERT INTO Crew VALUES ('web')\n");
                var srvData = new Hashtable { ["DBName"] = "FennotraData", ["DBUserName"] = "deployer", ["DBPassword"] = "Dep loy's" };

                // Running it twice must not fail with "already an object".
                data.PreInstallSqlObjects("FennotraData");
                data.PreInstallSqlObjects("FennotraData");
                data.ExecSqlScripts(folder, "JA_FT", srvData);

                Assert.Contains("(1 rows affected)", sql.LogText);
                Assert.DoesNotContain("There is already an object", sql.LogText);
                // xp_cmdshell must be off again after the scripts ran.
                Assert.Equal(0, sql.Handler("FennotraData").GetItem<int>("SELECT value_in_use FROM sys.configurations WHERE name = 'xp_cmdshell'", CommandType.Text));
                Assert.True(data.ExecuteNonSqlQuery("DELETE FROM Crew WHERE Name IN (@a, @b, @c)",
                    new Dictionary<string, string> { ["@a"] = "ann", ["@b"] = "bob", ["@c"] = "cy" }));
                Assert.False(data.ExecuteNonSqlQuery("DELETE FROM Crew", null));

                // A missing folder is only logged, while a missing single script file returns
                // false.
                data.ExecSqlScripts(Path.Combine(folder, "missing"), "JA_FT", srvData);
                Assert.Contains("Scripts Folder does not exist", sql.LogText);
                Assert.False(data.ExecSqlScripts(Path.Combine(folder, "missing.sql")));
            }
        }

        [Fact]
        public void ScriptOutputTellsALoginThatFails()
        {
            using (var sql = new SqlServer("FennotraData"))
            {
                var data = sql.Service("FennotraData");
                var folder = StubProcess.NewFolder();
                File.WriteAllText(Path.Combine(folder, "JA_FT_001.sql"), "CREATE TABLE Crew (Name varchar(20))\n");

                data.PreInstallSqlObjects("FennotraData");
                // The script login fails, so the failure text must appear in the log and the table
                // must never be created.
                data.ExecSqlScripts(folder, "JA_FT", new Hashtable { ["DBName"] = "FennotraData", ["DBUserName"] = "sa", ["DBPassword"] = "wrong" });

                Assert.Contains("Login failed for user 'sa'", sql.LogText);
                Assert.False(data.ExecuteNonSqlQuery("INSERT INTO Crew VALUES ('x')", null));
            }
        }

        [Fact]
        public void ProfileIsWrittenToZzProfileAndReadBack()
        {
            using (var sql = new SqlServer("FennotraData"))
            {
                var data = sql.Service("FennotraData");
                var host = Dns.GetHostEntry(string.Empty).HostName;

                data.UpdateZzProfile(new SortedDictionary<string, string>
                {
                    ["CompanyName"] = "Acme",
                    ["MfaSingleSignOn"] = "true",
                    ["IsValid"] = "true",
                    ["SMTPServer"] = null
                }, "8080");
                Assert.Equal("8080", data.GetZzProfileValue("HTTPPort"));
                data.UpdateZzProfile(new SortedDictionary<string, string> { ["CompanyName"] = "Acme Ltd" }, "9090");

                Assert.Equal("Acme Ltd", data.GetZzProfileValue("CompanyName"));
                Assert.Equal(host, data.GetZzProfileValue("FennotraServer"));
                Assert.Equal("9090", data.GetZzProfileValue("HTTPPort"));
                Assert.Equal($"http://{host}:9090", data.GetZzProfileValue("FennotraServerUrl"));
                Assert.Equal("", data.GetZzProfileValue("SMTPServer"));
                Assert.Null(data.GetZzProfileValue("MfaSingleSignOn"));
                Assert.Null(data.GetZzProfileValue("IsValid"));
                // Only the value '0' marks an initial installation, so "Acme Ltd" reads as false.
                Assert.False(data.IsInitInstallation("CompanyName"));
            }
        }

        [Fact]
        public void StoredProceduresGetTheirParameters()
        {
            using (var sql = new SqlServer("FennotraData"))
            {
                var handler = sql.Handler("FennotraData");
                handler.ExecuteNonQuery("CREATE TABLE Crew (Name varchar(20))", CommandType.Text);
                handler.ExecuteNonQuery("CREATE PROCEDURE dbo.AddCrew (@name varchar(20)) AS INSERT INTO Crew VALUES (@name)", CommandType.Text);
                handler.ExecuteNonQuery("CREATE PROCEDURE dbo.CountCrew (@name varchar(20)) AS SELECT COUNT(*) FROM Crew WHERE Name = @name", CommandType.Text);

                // The return value is the affected row count, 1 for one insert.
                Assert.Equal(1, handler.ExecuteNonQuery("dbo.AddCrew", CommandType.StoredProcedure, new SPParameter { ParamName = "@name", Value = "ann" }));
                Assert.Equal(1, handler.GetItem<int>("dbo.CountCrew", CommandType.StoredProcedure, new SPParameter { ParamName = "@name", Value = "ann" }));
            }
        }

        [Fact]
        public void WrongPasswordGivesDefaultsAndLogsWhy()
        {
            using (var sql = new SqlServer("FennotraData"))
            {
                // With a failing login every call returns a default instead of throwing and logs
                // the reason.
                var data = sql.Service("FennotraData", "sa", "wrong");

                Assert.False(data.DataBaseExists("FennotraData"));
                Assert.Empty(data.GetDatabases());
                Assert.Null(data.GetZzProfileValue("CompanyName"));
                Assert.Null(data.GetSqlVersion());
                Assert.Equal("", data.CreateFennotraAppSqlUser("jonasapp", "pw", Role, "FennotraData"));
                Assert.Contains("Login failed for user 'sa'", sql.LogText);
            }
        }
    }
}
