/*
 * Runs SQL text or stored procedures over connections from the injected factory in three forms:
 * reader queries mapped row by row to objects, scalar queries converted to a type, and
 * non-queries. Each call opens its own connection, adds every SPParameter by name with
 * AddWithValue, runs the command, and closes the connection in a finally block. Errors are not
 * thrown to the caller. They are written to the injected log, and the method returns what it has
 * at that point: an empty or partly filled list, default(T), or 0. So those values can mean either
 * no data or a logged failure.
 */
using Fennotra.WebserverSetup.Shared.Models;
using Fennotra.WebserverSetup.Shared.Services.Log;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace Fennotra.WebserverSetup.Shared.DBRepository
{
    /// <summary>
    /// Holds no state beyond its three injected collaborators, so nothing carries over between
    /// calls.
    /// </summary>
    public class WSDBRepositoryHandler : IWSDBRepositoryHandler
    {
        /// <summary>
        /// Gives a new, unopened connection on each call; every method here disposes the one it
        /// gets.
        /// </summary>
        private readonly IDBConnectionFactory _dBConnectionFactory;
        private readonly ILog _log;
        /// <summary>
        /// Handed to each row mapper so all column reads go through the same conversion routine.
        /// </summary>
        private readonly IWSDataReaderHandlerUtility _dataUtility;

        public WSDBRepositoryHandler(IDBConnectionFactory dbconnectionFactory, 
            IWSDataReaderHandlerUtility dataUtility,
            ILog log)
        {
            _dBConnectionFactory = dbconnectionFactory;
            _log = log;
            _dataUtility = dataUtility;
        }

        /// <summary>
        /// Creates one T with new() to act only as the mapper, then calls its
        /// GetDataReaderMappedObject once per row and adds each result. A query without rows, or
        /// any caught failure, gives an empty list. A failure after some rows keeps the rows read
        /// so far, and the result is never null.
        /// </summary>
        public List<T> GetItemsByDataReader<T>(string sql, CommandType type, params SPParameter[] spparameters) 
            where T : IWSDataReaderMapper<T>, new()
        {
            List<T> items = new List<T>();

            using (SqlConnection conn = _dBConnectionFactory.GetSqlConnection())
            {
                try
                {
                    // If Open throws, the outer catch logs the full exception and the empty list
                    // is returned.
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
                            // A null or empty params array adds nothing. Each Value is a string,
                            // so AddWithValue infers a string SQL type for every parameter and
                            // leaves any conversion to the server.
                            if (spparameters != null && spparameters.Any())
                            {
                                foreach (var dmParameter in spparameters)
                                {
                                    cmd.Parameters.AddWithValue(dmParameter.ParamName, dmParameter.Value);
                                }
                            }

                            try
                            {
                                using (SqlDataReader reader = cmd.ExecuteReader())
                                {
                                    // Without rows no mapper is created and the list stays empty.
                                    if (reader != null && reader.HasRows)
                                    {
                                       // A single instance maps every row; if a mapper filled and
                                       // returned itself, every list entry would be the same
                                       // object.
                                       var mapperObject = new T();

                                        while (reader.Read())
                                        {
                                            // Whatever the mapper returns is added, so a null from
                                            // the mapper becomes a null entry.
                                            var item = mapperObject.GetDataReaderMappedObject(_dataUtility, reader);
                                            items.Add(item);
                                        }
                                    }
                                }
                            }
                            catch (SqlException sqlEx)
                            {
                                _log.Write("Error to get " + typeof(T).FullName + ". Error Message: " + sqlEx.Message);
                            }
                            catch (Exception ex)
                            {
                                _log.Write("Error to get " + typeof(T).FullName + ". Error Message: " + ex.Message);
                            }
                            finally
                            {
                                // The using block also disposes the connection; Close on an
                                // already closed connection does not throw.
                                conn.Close();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Passing the exception itself to {1} writes its ToString, with type and stack
                    // trace.
                    _log.Write(string.Format("Error to get {0}. Error Message: {1}", typeof(T).FullName, ex));
                }
            }

            return items;
        }

        /// <summary>
        /// Get item using sql query
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="type"></param>
        /// <param name="spparameters"></param>
        /// <returns></returns>
        public T GetItem<T>(string sql, CommandType type, params SPParameter[] spparameters)
        {
            // Stays default(T), such as null, 0 or false, when opening, running or converting
            // fails.
            var value = default(T);

            using (SqlConnection conn = _dBConnectionFactory.GetSqlConnection())
            {
                try
                {
                    conn.Open();
                    if (conn != null && conn.State == System.Data.ConnectionState.Open)
                    {
                        using (SqlCommand cmd = new SqlCommand())
                        {
                            try
                            {
                                cmd.Connection = conn;
                                if (spparameters != null && spparameters.Any())
                                {
                                    foreach (var dmParameter in spparameters)
                                    {
                                        cmd.Parameters.AddWithValue(dmParameter.ParamName, dmParameter.Value);
                                    }
                                }

                                cmd.CommandType = type;
                                cmd.CommandText = sql;
                                // ExecuteScalar gives the first column of the first row, or null
                                // when there are no rows. ChangeType then converts it: an int 42
                                // with T = string gives "42", and a string "7" with T = int gives
                                // 7. A null result with a value type such as int throws, is
                                // logged, and leaves default(T).
                                value = (T)Convert.ChangeType(cmd.ExecuteScalar(), typeof(T));
                            }
                            catch (SqlException sqlEx)
                            {
                                _log.Write("Error to get " + typeof(T).FullName + ". Error Message: " + sqlEx.Message);
                            }
                            catch (Exception ex)
                            {
                                _log.Write("Error to get " + typeof(T).FullName + ". Error Message: " + ex.Message);
                            }
                            finally
                            {
                                // Runs after both success and a logged failure; the using block
                                // then disposes the connection.
                                conn.Close();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.Write(string.Format("Error to get {0}. Error Message: {1}", typeof(T).FullName, ex));
                }
            }

            return value;
        }

        /// <summary>
        /// Update, Insert, Delete using sql query
        /// </summary>
        public int ExecuteNonQuery(string sql, CommandType type, params SPParameter[] spparameters)
        {
            // Every caught failure falls through to return 0, the same value a statement that
            // changes no rows gives.
            using (SqlConnection conn = _dBConnectionFactory.GetSqlConnection())
            {
                try
                {
                    conn.Open();
                    if (conn != null && conn.State == System.Data.ConnectionState.Open)
                    {
                        using (SqlCommand cmd = new SqlCommand())
                        {
                            try
                            {
                                cmd.Connection = conn;
                                if (spparameters != null && spparameters.Any())
                                {
                                    foreach (var dmParameter in spparameters)
                                    {
                                        cmd.Parameters.AddWithValue(dmParameter.ParamName, dmParameter.Value);
                                    }
                                }
                                cmd.CommandType = type;
                                cmd.CommandText = sql;
                               // ExecuteNonQuery gives the affected-row count, or -1 for
                               // statements that report none, such as DDL; the finally block still
                               // closes the connection before the value leaves.
                               return cmd.ExecuteNonQuery();
                            }
                            catch (SqlException ex)
                            {
                                // Each SqlError in the collection is one server message; its text,
                                // batch line number and source are appended and logged.
                                SqlErrorCollection errorCollection = ex.Errors;

                                // Only the SQL text is logged; parameter values are not written.
                                _log.Write("Error to execute SQL query: " + sql);

                                StringBuilder bld = new StringBuilder();
                                Exception inner = ex.InnerException;

                                if (inner != null)
                                {
                                    _log.Write("Inner Exception: " + inner.ToString());
                                }

                                foreach (SqlError err in errorCollection)
                                {
                                    bld.Append("\n Message   : " + err.Message);
                                    bld.Append("\n Line Number   : " + err.LineNumber.ToString());
                                    bld.Append("\n Source    : " + err.Source);
                                    _log.Write(bld.ToString());
                                }
                            }
                            catch (Exception ex)
                            {
                                _log.Write("Error to Execute Non Query. Error Message: " + ex.Message);
                            }
                            finally
                            {
                                conn.Close();
                            }
                        }
                    }
                }
                catch(Exception ex)
                {
                    // Unlike the outer catches of the two query methods, this one logs only the
                    // message, without the stack trace.
                    _log.Write("Error to Execute Non Query. Error Message: " + ex.Message);
                }
            }

            return 0;
        }
    }
}
