/*
 * Reads one named column from the current reader row as a value of type T.
 */
using System.Data;
using System.Data.SqlClient;

namespace Fennotra.WebserverSetup.Shared.DBRepository
{
    public interface IWSDataReaderHandlerUtility
    {
        T GetDataFromReader<T>(IDataReader reader, string columnName);
    }
}
