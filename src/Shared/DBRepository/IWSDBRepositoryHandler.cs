/*
 * Offers three query shapes: many rows mapped through a type that builds itself from a reader, one
 * scalar converted to T, and a non-query returning an int.
 */
using Fennotra.WebserverSetup.Shared.Models;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Fennotra.WebserverSetup.Shared.DBRepository
{
    public interface IWSDBRepositoryHandler
    {
        List<T> GetItemsByDataReader<T>(string sql, CommandType type, params SPParameter[] spparameters)
            where T : IWSDataReaderMapper<T>, new();
        T GetItem<T>(string sql, CommandType type, params SPParameter[] spparameters);
        int ExecuteNonQuery(string sql, CommandType type, params SPParameter[] spparameters);
    }
}
