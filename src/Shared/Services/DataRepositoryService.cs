/*
 * Performs SQL Server setup work through an injected repository handler. It creates or updates a
 * login, database user and role with schema-wide grants. It checks whether databases, role members
 * and version history exist, and runs single script files or whole script directories. It also
 * keeps a name/value profile table up to date. Every statement goes out as CommandType.Text with
 * caller values bound as SPParameter objects, and identifiers in dynamic DDL are wrapped with
 * QUOTENAME inside T-SQL. Most methods log exceptions and return a fallback (empty string, false,
 * an empty list or null), but several let them propagate. The directory runner calls the stored
 * procedure that PreInstallSqlObjects installs, and the profile readers expect the table that
 * UpdateZzProfile creates.
 */
using Fennotra.WebserverSetup.Shared.DBRepository;
using Fennotra.WebserverSetup.Shared.Helper;
using Fennotra.WebserverSetup.Shared.Models;
using Fennotra.WebserverSetup.Shared.Services.Interfaces;
using Fennotra.WebserverSetup.Shared.Services.Log;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace Fennotra.WebserverSetup.Shared.Services
{
    /// <summary>
    /// Holds no state besides the three injected dependencies, and each method builds its own
    /// parameter list, so calls do not affect one another.
    /// </summary>
    public class DataRepositoryService : IDataRepositoryService
    {
        readonly ILog _log;
        readonly IDataRepositoryHandler _wSDBRepositoryHandler;
        readonly IHostingSystem _hostingSystem;
        public DataRepositoryService(
             IDataRepositoryHandler wSDBRepositoryHandler,
            IHostingSystem hostingSystem,
            ILog log
            )
        {
            this._wSDBRepositoryHandler = wSDBRepositoryHandler;
            this._log = log;
            this._hostingSystem = hostingSystem;
        }
        /// <summary>
        /// Creates the server login or, if it already exists, resets its password. It then makes
        /// sure the current database has a user, the role, schema grants and role membership, and
        /// finally repeats the user and role setup in a fixed database when that database exists.
        /// Returns the password that was used only when the handler reports more than zero affected
        /// rows; otherwise, and on any exception, it returns an empty string. When pwd is blank,
        /// the returned string is the only place the generated password is surfaced.
        /// </summary>
        public string CreateFennotraAppSqlUser(string userId, string pwd, string roleName, string defaultDataBase)
        {
            if (string.IsNullOrWhiteSpace(pwd))
            {
                _log.Write(nameof(CreateFennotraAppSqlUser) + ":::" + "Generate sql password");
                // The length comes from VariableName.SqlPasswordLength; the generated value
                // replaces the blank argument and is what the method returns on success.
                pwd = _hostingSystem.GeneratePassword(VariableName.SqlPasswordLength);
            }

            // CREATE LOGIN needs a default database, so a blank argument falls back to master.
            if (string.IsNullOrWhiteSpace(defaultDataBase))
                defaultDataBase = "master";

            try
            {
                // CREATE/ALTER LOGIN cannot take variables, so each statement is built as a string
                // and run with sp_executesql. Names pass through QUOTENAME, and the password is
                // embedded as a literal with single quotes doubled, so O'k becomes 'O''k'. The
                // grant loop gathers each non-sys schema that owns at least one user table, grants
                // to the role on one schema, then deletes that row, ending when the table variable
                // is empty. Schemas without user tables get no grant.
                string sql = @"
                        DECLARE @SqlStatement NVARCHAR(max)
                        IF NOT EXISTS 
                                (SELECT name  
                                 FROM master.sys.server_principals
                                 WHERE name = @userName)
                            BEGIN
                            SELECT @SqlStatement = 
                                'CREATE LOGIN ' + QUOTENAME(@userName) +   
                                ' WITH PASSWORD = '''+REPLACE(@password, '''', '''''')+''',
                                DEFAULT_DATABASE = ' + QUOTENAME(@defaultDataBase) + ',
                                CHECK_POLICY = OFF,
                                CHECK_EXPIRATION = OFF'; 
	                            
	                            EXEC sp_executesql @SqlStatement
                            END
                            ELSE
                            BEGIN
                            SELECT @SqlStatement = 
                                'ALTER LOGIN ' + QUOTENAME(@userName) +   
                                ' WITH PASSWORD = '''+REPLACE(@password, '''', '''''')+''''; 
	                            
	                            EXEC sp_executesql @SqlStatement
                            END

                            IF NOT EXISTS(SELECT principal_id FROM sys.database_principals WHERE name = @userName) BEGIN
                                SELECT @SqlStatement = 'CREATE USER '+QUOTENAME(@userName) +'FOR LOGIN '+QUOTENAME(@userName)
	                            EXEC sp_executesql @SqlStatement
                            END
                            -- Creates a database user for the login created above.  


                            IF DATABASE_PRINCIPAL_ID(@roleName) IS NULL
                            BEGIN 
                            SELECT @SqlStatement ='CREATE ROLE ' + QUOTENAME(@roleName)
                            EXEC sp_executesql @SqlStatement
                            END
                            DECLARE @tempSchemaTable TABLE(Name NVARCHAR(128))
                            DECLARE @schemaName NVARCHAR(128)
                            INSERT INTO @tempSchemaTable
                            SELECT DISTINCT  s.name
                            FROM sys.all_objects ao
                            INNER JOIN sys.schemas s ON s.schema_id = ao.schema_id
                            WHERE ao.type='u' AND s.name<>'sys'

                            WHILE (SELECT COUNT(*) FROM @tempSchemaTable)>0
                            BEGIN
                            SELECT TOP 1 @schemaName = name FROM @tempSchemaTable
                            SELECT @SqlStatement ='
                            GRANT EXECUTE, SELECT,INSERT,DELETE,UPDATE,REFERENCES  ON SCHEMA:: '+QUOTENAME(@schemaName) +' TO ' + QUOTENAME(@roleName)
                            EXEC sp_executesql @SqlStatement
                            DELETE @tempSchemaTable WHERE Name=@schemaName
                            END

                            EXEC sp_addrolemember @rolename = @roleName, @membername = @userName";

                List<SPParameter> spParams = new List<SPParameter>();
                spParams.Add(new SPParameter
                {
                    ParamName = "@userName",
                    Value = userId
                });

                spParams.Add(new SPParameter
                {
                    ParamName = "@password",
                    Value = pwd
                });

                // A null role name is sent as an empty string rather than as a missing parameter.
                spParams.Add(new SPParameter
                {
                    ParamName = "@roleName",
                    Value = roleName ?? string.Empty
                });

                spParams.Add(new SPParameter
                {
                    ParamName = "@defaultDataBase",
                    Value = defaultDataBase
                });

                // The affected-row count decides the return value below; the step after this runs
                // whatever count comes back.
                int returnValue = _wSDBRepositoryHandler.ExecuteNonQuery(sql, CommandType.Text, spParams.ToArray());

                // The per-database step only runs if the database exists. Its boolean result is
                // discarded, and its own failures are logged inside that method instead of
                // changing this method's result.
                if (DataBaseExists("FennotraBoard"))
                {
                    CreateFennotraAppSqlUserInDatabase("FennotraBoard", userId, "db_FennotraAppExecutor");
                }

                return returnValue > 0 ? pwd : string.Empty;
            }
            catch (Exception ex)
            {
                _log.Write($"Error to {nameof(CreateFennotraAppSqlUser)}: " + ex.Message);
            }

            return string.Empty;
        }

        /// <summary>
        /// db_id yields a positive id for an existing database, so any value above zero counts as
        /// present. A handler exception is logged and reported as false.
        /// </summary>
        public bool DataBaseExists(string databaseName)
        {
            try
            {
                var query = "SELECT db_id(@databaseName)";
                List<SPParameter> spParams = new List<SPParameter>();
                spParams.Add(new SPParameter
                {
                    ParamName = "@databaseName",
                    Value = databaseName ?? string.Empty
                });
                return _wSDBRepositoryHandler.GetItem<int>(query, CommandType.Text, spParams.ToArray()) > 0;
            }
            catch (Exception ex)
            {
                _log.Write($"Error to check {nameof(DataBaseExists)}:" + databaseName + " :::: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Runs every script in a folder whose file name starts with appCode by calling the
        /// installed directory procedure. The database name and credentials are read from the
        /// hashtable keys DBName, DBUserName and DBPassword. A missing key gives null, which is
        /// sent as an empty string. A value that is not a string throws here, outside any try
        /// block.
        /// </summary>
        public void ExecSqlScripts(string scriptsFolder, string appCode, Hashtable SrvData)
        {
            string dbName = (string)SrvData["DBName"];
            string userName = (string)SrvData["DBUserName"];
            string password = (string)SrvData["DBPassword"];

            _log.Write("Scripts   Folder: " + scriptsFolder);
            // The procedure lists the folder with a shell command on the database server, so the
            // path it gets must be one that server can resolve. When the first conversion returns
            // a local C: path unchanged, a second helper is tried.
            var uncPath = AppHelper.GetUNCPath(scriptsFolder);
            if (scriptsFolder == uncPath && uncPath.ToUpper().StartsWith(@"C:\"))
                uncPath = AppHelper.GetUNCPath2(scriptsFolder);
            _log.Write("Scripts UNC Path: " + uncPath);

            // Existence is checked from this process's point of view, not the database server's.
            if (Directory.Exists(uncPath))
            {
                // Named arguments map to the procedure signature created in PreInstallSqlObjects;
                // @AppCode limits the run to files with that prefix.
                string query = @"EXEC [dbo].[run_sql_scripts_from_directory_v3] @directoryPath = @directoryPath" +
                           ", @username = @username" +
                           ", @password = @password" +
                           ", @database = @database" +
                           ",  @AppCode = @AppCode";

                List<SPParameter> spParams = new List<SPParameter>();
                spParams.Add(new SPParameter { ParamName = "@directoryPath", Value = uncPath ?? string.Empty });
                spParams.Add(new SPParameter { ParamName = "@username", Value = userName ?? string.Empty });
                spParams.Add(new SPParameter { ParamName = "@password", Value = password ?? string.Empty });
                spParams.Add(new SPParameter { ParamName = "@database", Value = dbName ?? string.Empty });
                spParams.Add(new SPParameter { ParamName = "@AppCode", Value = appCode ?? string.Empty });

                // Reading the rows happens outside the try below, so a failing procedure call
                // propagates to the caller. Only the logging loop is guarded.
                List<string> logs = _wSDBRepositoryHandler.GetItemsByDataReader(query, CommandType.Text, spParams.ToArray());
                try
                {
                    foreach (var log in logs)
                    {
                        _log.Write(log);
                    }
                }
                catch (Exception ex)
                {
                    _log.Write($"{nameof(ExecSqlScripts)}: " + query);
                    _log.Write($"{nameof(ExecSqlScripts)}: " + ex.Message);
                }
            }
            else
            {
                _log.Write("Scripts Folder does not exist: " + uncPath);
            }
        }

        /// <summary>
        /// Runs one script file by splitting it into batches at lines that are just GO. It returns
        /// false for an empty path, a missing file or any failing batch.
        /// </summary>
        public bool ExecSqlScripts(string filePath)
        {
            if(String.IsNullOrEmpty(filePath))
            {
                _log.Write("File Path of SQL Script could not be null");
                return false;
            }
            if(!_hostingSystem.FileExist(filePath))
            {
                _log.Write("File: " + filePath + " is not exist");
                return false;
            }

            _log.Write("SQL script is executing => file:" + filePath);

            try
            {
                var sql = String.Empty;
                // Splitting on both \r and \n with empty entries removed drops every blank line
                // and handles CRLF and LF alike; each kept line is re-joined with a single \n.
                var lines = _hostingSystem.ReadAllText(filePath).Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string line in lines)
                {
                    // Only a line whose whole trimmed, upper-cased text is GO ends a batch. For
                    // "CREATE TABLE T(a int)\r\ngo\r\nSELECT 1" the text runs as two batches,
                    // while a line like GO 5 stays inside the batch text.
                    if (line.ToUpperInvariant().Trim() == "GO")
                    {
                        _wSDBRepositoryHandler.ExecuteNonQuery(sql, CommandType.Text);
                        sql = String.Empty;
                    }
                    else
                        sql += line + "\n";
                }
                // Text after the last GO runs as a final batch; whitespace-only remainders are
                // skipped.
                if (!String.IsNullOrWhiteSpace(sql))
                    _wSDBRepositoryHandler.ExecuteNonQuery(sql, CommandType.Text);
                // Batches execute in file order and are not rolled back together, so a failure
                // partway leaves earlier batches applied and returns false.
                return true;
            }
            catch (Exception ex)
            {
                _log.Write("Error to execute SQL script: " + _hostingSystem.GetFileName(filePath) + ", Message: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the names of all non-system databases, excluding master, tempdb, model and msdb.
        /// On error it logs and returns an empty list instead of null.
        /// </summary>
        public List<string> GetDatabases()
        {
            List<string> dbList = new List<string>();
            try
            {
                //get db list
                string sqlString = "SELECT name as output FROM sys.databases WHERE [name] NOT in ('master','tempdb','model','msdb')";
                // The name column is aliased output, and rows are read through the same handler
                // method the directory-script call uses.
                dbList = _wSDBRepositoryHandler.GetItemsByDataReader(sqlString, CommandType.Text);
            }
            catch (Exception ex)
            {
                _log.Write($"Exception to get list of databases => " + ex.Message);
            }

            return dbList;
        }

        /// <summary>
        /// When the version table exists, ISNULL turns "no rows for this schema" into 0, so a
        /// schema with no history yields 0. When the table is absent, the batch selects no row at
        /// all. Exceptions are not caught here.
        /// </summary>
        public int GetLatestSqlVersionHistory(string targetSchema)
        {
            var query = @"IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[_VersionHistory]') AND type in (N'U'))
                                BEGIN
	                                SELECT ISNULL(Max(Version), 0) FROM dbo.[_VersionHistory] WHERE TargetSchema = @TargetSchema
                                END";

            List<SPParameter> spParams = new List<SPParameter>();
            spParams.Add(new SPParameter
            {
                ParamName = "@TargetSchema",
                Value = targetSchema
            });

            return _wSDBRepositoryHandler.GetItem<int>(query, CommandType.Text, spParams.ToArray());
        }

        /// <summary>
        /// Reads one profile value by name. Name is the table's primary key (see UpdateZzProfile),
        /// so at most one row matches. Exceptions propagate.
        /// </summary>
        public string GetZzProfileValue(string name)
        {
            var query = @"SELECT [Value] FROM dbo.zzProfile WHERE [Name] = @Name";

            List<SPParameter> spParams = new List<SPParameter>();
            spParams.Add(new SPParameter
            {
                ParamName = "@Name",
                Value = name
            });

            return _wSDBRepositoryHandler.GetItem<string>(query, CommandType.Text, spParams.ToArray());
        }

        /// <summary>
        /// Runs the role-creation and schema-grant part of the user setup on its own in the current
        /// database, without touching any user. Returns true only when the handler reports more
        /// than zero affected rows, and false on exception.
        /// </summary>
        public bool GrantSqlRoleForExecutor(string roleName)
        {
            try
            {
                string sql = @"
                        DECLARE @SqlStatement NVARCHAR(max)
                            IF DATABASE_PRINCIPAL_ID(@roleName) IS NULL
                            BEGIN 
                            SELECT @SqlStatement ='CREATE ROLE ' + QUOTENAME(@roleName)
                            EXEC sp_executesql @SqlStatement
                            END
                            DECLARE @tempSchemaTable TABLE(Name NVARCHAR(128))
                            DECLARE @schemaName NVARCHAR(128)
                            INSERT INTO @tempSchemaTable
                            SELECT DISTINCT  s.name
                            FROM sys.all_objects ao
                            INNER JOIN sys.schemas s ON s.schema_id = ao.schema_id
                            WHERE ao.type='u' AND s.name<>'sys'

                            WHILE (SELECT COUNT(*) FROM @tempSchemaTable)>0
                            BEGIN
                            SELECT TOP 1 @schemaName = name FROM @tempSchemaTable
                            SELECT @SqlStatement ='
                            GRANT EXECUTE, SELECT,INSERT,DELETE,UPDATE,REFERENCES  ON SCHEMA:: '+QUOTENAME(@schemaName) +' TO ' + QUOTENAME(@roleName)
                            EXEC sp_executesql @SqlStatement
                            DELETE @tempSchemaTable WHERE Name=@schemaName
                            END";

                List<SPParameter> spParams = new List<SPParameter>();
                spParams.Add(new SPParameter
                {
                    ParamName = "@roleName",
                    Value = roleName ?? string.Empty
                });

                return _wSDBRepositoryHandler.ExecuteNonQuery(sql, CommandType.Text, spParams.ToArray()) > 0;
            }
            catch (Exception ex)
            {
                _log.Write($"Exception to add GRANT for role: {roleName} => " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Treats a database with no profile table as a first installation. When the table exists,
        /// the result is true only if a row named appCode has Value equal to 0. For example, a
        /// value of 0 gives true, a value of 1 gives false, and no row gives false.
        /// </summary>
        public bool IsInitInstallation(string appCode)
        {
            bool isInitInstallation = true;
            // Checks sys.objects for a user table (type U) named dbo.zzProfile before querying it,
            // so a missing table does not raise an error.
            string sqlCount = @"SELECT Count(*) FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[zzProfile]') AND type in (N'U')";
            int count = _wSDBRepositoryHandler.GetItem<int>(sqlCount, CommandType.Text);
            if (count > 0)
            {
                string sqlSelect = "SELECT COUNT(*) From [dbo].[zzProfile] WHERE Name=@Name and Value=0";
                List<SPParameter> spParams = new List<SPParameter>();
                spParams.Add(new SPParameter
                {
                    ParamName = "@Name",
                    Value = appCode ?? string.Empty
                });
                isInitInstallation = _wSDBRepositoryHandler.GetItem<int>(sqlSelect, CommandType.Text, spParams.ToArray()) > 0;
            }
            return isInitInstallation;
        }

        /// <summary>
        /// Installs the directory-script procedure in the current database when a routine with that
        /// name is not already listed. Exceptions propagate to the caller.
        /// </summary>
        public void PreInstallSqlObjects(string dbName)
        {
            // INFORMATION_SCHEMA views describe only the connection's current database, so the
            // ROUTINE_CATALOG filter matches only when dbName names that database.
            string sql = "Select count(*) From INFORMATION_SCHEMA.ROUTINES Where ROUTINE_NAME = 'RUN_SQL_SCRIPTS_FROM_DIRECTORY_V3' and ROUTINE_SCHEMA = 'DBO' and ROUTINE_CATALOG = @dbName";
            List<SPParameter> spParams = new List<SPParameter>();
            spParams.Add(new SPParameter
            {
                ParamName = "@dbName",
                Value = dbName ?? string.Empty
            });
            int resultCount = _wSDBRepositoryHandler.GetItem<int>(sql, CommandType.Text, spParams.ToArray());

            if (resultCount == 0)
            {
                // The procedure first saves the in-use values of show advanced options and
                // xp_cmdshell, then enables both. It lists the folder with dir /b into the global
                // temp table ##SQLFiles and uses a cursor over distinct names starting with
                // @AppCode, sorted by name. Each file runs through sqlcmd against @@SERVERNAME
                // with the given credentials, and the saved settings are restored at the end. File
                // names set the run order, so AB001.sql runs before AB002.sql. In this verbatim C#
                // string "" is a single double quote, so REPLACE doubles any double quote in the
                // credentials and database name.
                sql = @"
                                                  CREATE PROCEDURE [dbo].[run_sql_scripts_from_directory_v3](
                                                    @directoryPath varchar(2000),
                                                    @username varchar(100),
                                                    @password varchar(100),
                                                    @database varchar(100),
                                                    @AppCode nvarchar(10)
                                                    )
                                                AS
 
                                                    -- To allow advanced options to be changed.
                                                DECLARE @advancedOptions int, @cmdShell int
                                                SELECT @advancedOptions = value_in_use FROM sys.configurations WHERE name = 'show advanced options'
                                                SELECT @cmdShell = value_in_use FROM sys.configurations WHERE name = 'xp_cmdshell'
                                                EXEC sp_configure 'show advanced options', 1
 
                                                RECONFIGURE
 
                                                -- To enable the feature.
                                                EXEC sp_configure 'xp_cmdshell', 1
 
                                                -- To update the currently configured value for this feature.
                                                RECONFIGURE
 
                                                declare @commandPath varchar(4000)
                                                set @commandPath='dir /b ""' + @directoryPath  + '""'

                                                    BEGIN TRANSACTION
                                                        CREATE TABLE ##SQLFiles ( SQLFileName VARCHAR(2000))
                                                        INSERT INTO ##SQLFiles
                                                        EXECUTE master.dbo.xp_cmdshell @commandPath 

                                                        DECLARE cFiles CURSOR LOCAL FOR
                                                                SELECT DISTINCT[SQLFileName]
                                                                FROM ##SQLFiles
                                                                WHERE[SQLFileName] IS NOT NULL AND
                                                                        [SQLFileName] != 'NULL'
                                                                     AND 
                                                                     UPPER([SQLFileName]) LIKE (@AppCode+'%')
                                                                ORDER BY[SQLFileName]


                                                        DECLARE @vFileName            VARCHAR(200)
                                                        DECLARE @vSQLStmt             VARCHAR(4000)


                                                        OPEN cFiles
                                                        FETCH NEXT FROM cFiles INTO @vFileName
                                                        WHILE @@FETCH_STATUS = 0
                                                        BEGIN
                                                                Declare @hostName varchar(50)
                                                                select @hostName = @@SERVERNAME

                                                                SET @vSQLStmt = 'sqlcmd -S ""' + @hostName + '"" -U ""' + REPLACE(@username, '""', '""""') + '"" -P ""' + REPLACE(@password, '""', '""""') + '"" -d ""' + REPLACE(@database, '""', '""""') + '"" -i ""' + @directoryPath + '\' + @vFileName + '""'
                                                                EXECUTE master.dbo.xp_cmdshell @vSQLStmt

                                                                FETCH NEXT FROM cFiles INTO @vFileName
                                                        END

                                                        CLOSE cFiles
                                                        DEALLOCATE cFiles

                                                        DROP TABLE ##SQLFiles
                                                COMMIT TRANSACTION

                                                -- To set the features back as they were.
                                                EXEC sp_configure 'xp_cmdshell', @cmdShell
                                                RECONFIGURE
                                                EXEC sp_configure 'show advanced options', @advancedOptions
                                                RECONFIGURE";

                // Runs only when the count above is zero. It creates the procedure and does not
                // execute it.
                _wSDBRepositoryHandler.ExecuteNonQuery(sql, CommandType.Text);
            }
        }

        /// <summary>
        /// Returns true only if userName is a member of roleName in the current database. The
        /// filter member_principal_id &gt; 1 leaves out principal 1, which is dbo. Exceptions
        /// propagate.
        /// </summary>
        public bool SqlUserExist(string userName, string roleName)
        {
            string sqlSelect = @"IF EXISTS
(
    SELECT USER_NAME(DRM.member_principal_id) [DatabaseUser]
    FROM sys.database_role_members DRM
        INNER JOIN sys.database_principals DP
            ON DRM.member_principal_id = DP.principal_id
    WHERE DRM.member_principal_id > 1
          AND USER_NAME(DRM.member_principal_id) = @userName
          AND USER_NAME(DRM.role_principal_id) = @roleName
)
    SELECT 1;
ELSE
    SELECT 0;";
            List<SPParameter> spParams = new List<SPParameter>();
            spParams.Add(new SPParameter
            {
                ParamName = "@userName",
                Value = userName ?? string.Empty
            });
            spParams.Add(new SPParameter
            {
                ParamName = "@roleName",
                Value = roleName ?? string.Empty
            });
            return _wSDBRepositoryHandler.GetItem<int>(sqlSelect, CommandType.Text, spParams.ToArray()) > 0;
        }

        public void UpdateZzProfile(SortedDictionary<string, string> appProfile, string httpPort)
        {
            appProfile.Remove("MfaSingleSignOn");
            // An empty host string makes GetHostEntry resolve the local machine.
            appProfile["FennotraServer"] = System.Net.Dns.GetHostEntry(string.Empty).HostName;
            appProfile["HTTPPort"] = string.IsNullOrWhiteSpace(httpPort) ? "" : httpPort;
            appProfile["FennotraServerUrl"] = $"http://{appProfile["FennotraServer"]}" + (string.IsNullOrWhiteSpace(httpPort) ? "" : ":" + httpPort);

            // Creates the table only when it is missing, with Name varchar(50) as the primary key
            // and Value varchar(500). Longer keys or values cannot be stored as given. This step
            // runs outside the try, so a failure here propagates.
            var tableSql = @"
                                       IF  NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[zzProfile]') AND type in (N'U'))
                                       CREATE TABLE [dbo].[zzProfile](
                                          [Name] [varchar](50) NOT NULL,
                                          [Value] [varchar](500) NULL,
                                       CONSTRAINT [PK_zzProfile] PRIMARY KEY CLUSTERED
                                          (
                                             [Name] ASC
                                           )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
                                           ) ON [PRIMARY]
                                               ";
            _wSDBRepositoryHandler.ExecuteNonQuery(tableSql, CommandType.Text);

            #region update values

            try
            {
                foreach (var item in appProfile)
                {
                    // IsValid and Message are never stored.
                    if (item.Key != "IsValid" && item.Key != "Message")
                    {
                        List<SPParameter> spParams = new List<SPParameter>();
                        spParams.Add(new SPParameter { ParamName = "@Name", Value = item.Key });
                        spParams.Add(new SPParameter { ParamName = "@Value", Value = item.Value ?? string.Empty });

                        string sql = "UPDATE [dbo].[zzProfile] SET [Value]=@Value WHERE [Name]=@Name;";
                        // This is an update-then-insert upsert. It depends on the handler
                        // returning the number of affected rows, where 0 means no row had that
                        // Name yet. An exception stops the loop, leaving entries already written
                        // in place.
                        if (_wSDBRepositoryHandler.ExecuteNonQuery(sql, CommandType.Text, spParams.ToArray()) == 0)
                        {
                            string sqlvalue = "INSERT INTO [dbo].[zzProfile] ([Name],[Value]) VALUES(@Name,@Value);";
                            _wSDBRepositoryHandler.ExecuteNonQuery(sqlvalue, CommandType.Text, spParams.ToArray());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Write($"{nameof(UpdateZzProfile)}: " + ex.Message);
            }
            #endregion
        }

        /// <summary>
        /// Sets up the user, role, schema grants and membership inside a named database for a login
        /// that must already exist. It returns true when the handler reports more than zero
        /// affected rows, and false on any exception.
        /// </summary>
        public bool CreateFennotraAppSqlUserInDatabase(string dbName, string userId, string roleName)
        {
            try
            {
                // USE cannot take a parameter, so the name is bracket-quoted here with ] doubled,
                // turning a]b into [a]]b]. A null dbName throws here and is caught below,
                // returning false.
                string quotedDbName = "[" + dbName.Replace("]", "]]") + "]";
                // Because the batch starts with USE, every later statement, including the user
                // lookup and the schema scan, applies to that database.
                string sql = $@"USE {quotedDbName};
                    DECLARE @tempSchemaTable TABLE(Name NVARCHAR(128))
                    DECLARE @schemaName NVARCHAR(128)
                    , @SqlStatement NVARCHAR(MAX)
                    IF NOT EXISTS(SELECT principal_id FROM sys.database_principals WHERE name = @userName) BEGIN
                    SELECT @SqlStatement = 'CREATE USER '+QUOTENAME(@userName) +'FOR LOGIN '+QUOTENAME(@userName)
                    EXEC sp_executesql @SqlStatement
                    END
                    IF DATABASE_PRINCIPAL_ID(@roleName) IS NULL
                    BEGIN 
                    SELECT @SqlStatement ='CREATE ROLE ' + QUOTENAME(@roleName)
                    EXEC sp_executesql @SqlStatement
                    END
                    INSERT INTO @tempSchemaTable
                    SELECT DISTINCT  s.name
                    FROM sys.all_objects ao
                    INNER JOIN sys.schemas s ON s.schema_id = ao.schema_id
                    WHERE ao.type='u' AND s.name<>'sys'

                    WHILE (SELECT COUNT(*) FROM @tempSchemaTable)>0
                    BEGIN
                    SELECT TOP 1 @schemaName = name FROM @tempSchemaTable
                    SELECT @SqlStatement ='
                    GRANT EXECUTE, SELECT,INSERT,DELETE,UPDATE,REFERENCES  ON SCHEMA:: '+QUOTENAME(@schemaName) +' TO ' + QUOTENAME(@roleName)
                    EXEC sp_executesql @SqlStatement
                    DELETE @tempSchemaTable WHERE Name=@schemaName
                    END
                    EXEC sp_addrolemember @roleName, @userName";

                List<SPParameter> spParams = new List<SPParameter>();
                spParams.Add(new SPParameter
                {
                    ParamName = "@userName",
                    Value = userId
                });

                spParams.Add(new SPParameter
                {
                    ParamName = "@roleName",
                    Value = roleName ?? string.Empty
                });

                return _wSDBRepositoryHandler.ExecuteNonQuery(sql, CommandType.Text, spParams.ToArray()) > 0;
            }
            catch (Exception ex)
            {
                _log.Write($"Error to {nameof(CreateFennotraAppSqlUser)}: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Runs arbitrary caller SQL, turning each dictionary entry into a parameter, and a null
        /// key becomes an empty name. With a null or empty dictionary the query runs without
        /// parameters. Returns true only when the handler reports more than zero affected rows, and
        /// false after logging an exception.
        /// </summary>
        public bool ExecuteNonSqlQuery(string query, Dictionary<string, string> sqlParameters)
        {
            try
            {
                if (sqlParameters != null && sqlParameters.Count > 0)
                {
                    List<SPParameter> spParams = new List<SPParameter>();
                    foreach (var item in sqlParameters)
                    {
                        spParams.Add(new SPParameter
                        {
                            ParamName = item.Key ?? "",
                            Value = item.Value
                        });
                    }

                    return _wSDBRepositoryHandler.ExecuteNonQuery(query, CommandType.Text, spParams.ToArray()) > 0;
                }

                return _wSDBRepositoryHandler.ExecuteNonQuery(query, CommandType.Text) > 0;
            }
            catch (Exception ex)
            {
                _log.Write($"Exception to execute " + query + " => " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// SERVERPROPERTY('ProductVersion') returns a dotted string such as 15.0.2000.5, which
        /// System.Version parses into major, minor, build and revision. A null or unparsable value
        /// throws, which is logged, and null is returned.
        /// </summary>
        public Version GetSqlVersion()
        {
            try
            {
                string query = "SELECT SERVERPROPERTY('ProductVersion')";
                return new Version(_wSDBRepositoryHandler.GetItem<string>(query, CommandType.Text));
            }
            catch (Exception ex)
            {
                _log.Write($"Exception to get SQL version => " + ex.Message);
            }

            return null;
        }
    }
}
