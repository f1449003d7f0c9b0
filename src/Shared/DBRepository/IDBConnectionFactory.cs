/*
 * Supplies SqlConnection instances to repository code without exposing how they are configured.
 */
using System.Data.SqlClient;

namespace Fennotra.WebserverSetup.Shared.DBRepository
{
    public interface IDBConnectionFactory
    {
        SqlConnection GetSqlConnection();
    }
}
