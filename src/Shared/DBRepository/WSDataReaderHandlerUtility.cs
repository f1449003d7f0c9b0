/*
 * Reads one column of the current row by name and converts it to T with Convert.ChangeType, giving
 * default(T) for a NULL cell.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Fennotra.WebserverSetup.Shared.DBRepository
{
    public class WSDataReaderHandlerUtility : IWSDataReaderHandlerUtility
    {
        public T GetDataFromReader<T>(System.Data.IDataReader reader, string columnName)
        {
            //SQL Reader with Convert

            T returnValue = default(T);
            // An unknown column name makes GetOrdinal throw rather than yield a default.
            int columnIndex = reader.GetOrdinal(columnName);
            if (columnIndex >= 0)
            {
                if (!reader.IsDBNull(columnIndex))
                {
                    // Example: a bit column holding 1 with T = bool gives true; a varchar "443"
                    // with T = int gives 443.
                    returnValue = (T)Convert.ChangeType(reader.GetValue(columnIndex), typeof(T));
                }
            }
            return returnValue;
        }
    }
}
