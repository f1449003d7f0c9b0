using System.Data.SqlClient;

namespace Fennotra.WebserverSetup.Shared.DBRepository
{

    public class DBConnectionFactory : IDBConnectionFactory
    {
        readonly string _dmDataSource;

        public DBConnectionFactory(string dbserver, string dbName, string userName, string password)
        {
            _dmDataSource = "Data Source=" + dbserver + ";Initial Catalog=" + dbName + ";persist security info=True;user id=" + userName + ";password=" + password + ";MultipleActiveResultSets=True;";
        }

        public SqlConnection GetSqlConnection()
        {
            var connection = new SqlConnection(_dmDataSource);
            return connection;
        }
    }
}
