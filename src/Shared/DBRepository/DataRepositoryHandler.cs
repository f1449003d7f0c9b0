using Fennotra.WebserverSetup.Shared.Models;
using Fennotra.WebserverSetup.Shared.Services.Log;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace Fennotra.WebserverSetup.Shared.DBRepository
{
    /// <summary>
    /// Adds a string-list query on top of the generic repository handler.
    /// </summary>
    public class DataRepositoryHandler : WSDBRepositoryHandler, IDataRepositoryHandler
    {
        private readonly IDBConnectionFactory _dBConnectionFactory;
        private readonly ILog _log;

        public DataRepositoryHandler(IDBConnectionFactory dbconnectionFactory, 
            IWSDataReaderHandlerUtility dataUtility,
            ILog log) : base(dbconnectionFactory, dataUtility, log)
        {
            _dBConnectionFactory = dbconnectionFactory;
            _log = log;
        }

        /// <summary>
        /// Returns the "output" column of every row as a string. Command errors are logged, and any
        /// rows read before the failure are still returned. Open failures are not caught here and
        /// propagate to the caller.
        /// </summary>
        public List<string> GetItemsByDataReader(string sql, CommandType type, params SPParameter[] spparameters)
        {
            List<string> items = new List<string>();

            using (SqlConnection conn = _dBConnectionFactory.GetSqlConnection())
            {
                conn.Open();
                if (conn != null && conn.State == System.Data.ConnectionState.Open)
                {
                    using (SqlCommand cmd = new SqlCommand
                    {
                        Connection = conn,
                        CommandType = type,
                        CommandText = sql
                    })
                    {
                        if (spparameters != null && spparameters.Any())
                        {
                            foreach (var dmParameter in spparameters)
                            {
                                cmd.Parameters.AddWithValue(dmParameter.ParamName, dmParameter.Value);
                            }
                        }

                        try
                        {
                            // 3600 seconds: a command may run up to one hour before timing out.
                            cmd.CommandTimeout = 3600;
                            using (SqlDataReader reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    // Every row must have a column named "output", or the lookup
                                    // throws and is logged below. A NULL value becomes an empty
                                    // string.
                                    items.Add(reader["output"].ToString());
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _log.Write("ExecSqlScripts: " + sql);
                            _log.Write("ExecSqlScripts: " + ex.Message);
                        }
                    }
                }
            }

            return items;
        }
    }
}
