/*
 * Lets a type build a T from the current SqlDataReader row, reading columns through the supplied
 * utility.
 */
using System.Data.SqlClient;

namespace Fennotra.WebserverSetup.Shared.DBRepository
{
    public interface IWSDataReaderMapper<T>
    {
        T GetDataReaderMappedObject(IWSDataReaderHandlerUtility datautility, SqlDataReader reader);
    }
}
