/*
 * Builds a SQL Server connection string once from the server, database and SQL login values. It
 * then returns a new, unopened SqlConnection over that string on each call, and the caller opens
 * and disposes each one.
 */
using System.Data.SqlClient;

namespace Fennotra.WebserverSetup.Shared.DBRepository
{

    public class DBConnectionFactory : IDBConnectionFactory
    {
        readonly string _dmDataSource;

        public DBConnectionFactory(string dbserver, string dbName, string userName, string password)
        {
            _dmDataSource = new SqlConnectionStringBuilder
            {
                DataSource = dbserver,
                InitialCatalog = dbName,
                PersistSecurityInfo = true,
                UserID = userName,
                Password = password,
                MultipleActiveResultSets = true
            }.ConnectionString;
        }

        public SqlConnection GetSqlConnection()
        {
            return new SqlConnection(_dmDataSource);
        }
    }
}
