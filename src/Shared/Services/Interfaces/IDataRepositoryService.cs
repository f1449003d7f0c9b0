/*
 * Database setup operations: checking and creating databases, SQL users and roles, running SQL
 * scripts, reading script version numbers per schema, and reading or updating profile values.
 */
using System.Collections;
using System.Collections.Generic;

namespace Fennotra.WebserverSetup.Shared.Services.Interfaces
{
    public interface IDataRepositoryService
    {
        void PreInstallSqlObjects(string dbName);
        bool IsInitInstallation(string appCode);
        /// <summary>
        /// Two overloads: one takes a scripts folder, an app code and the service data Hashtable
        /// and returns nothing; the other takes one file path and returns a bool.
        /// </summary>
        void ExecSqlScripts(string scriptsFolder, string appCode, Hashtable SrvData);
        bool ExecSqlScripts(string filePath);
        void UpdateZzProfile(SortedDictionary<string, string> appProfile, string httpPort);
        int GetLatestSqlVersionHistory(string targetSchema);
        string GetZzProfileValue(string name);
        string CreateFennotraAppSqlUser(string userId, string pwd, string roleName, string defaultDataBase);
        bool DataBaseExists(string databaseName);
        bool SqlUserExist(string userName, string roleName);
        bool GrantSqlRoleForExecutor(string roleName);
        List<string> GetDatabases();
        bool CreateFennotraAppSqlUserInDatabase(string dbName, string userId, string roleName);
        /// <summary>
        /// Parameters come as a name-to-value string dictionary rather than SPParameter objects.
        /// </summary>
        bool ExecuteNonSqlQuery(string query, Dictionary<string, string> sqlParameters);
        System.Version GetSqlVersion();
    }
}
