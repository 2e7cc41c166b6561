/*
 * Wraps SQL Server access: each call opens its own connection from a connection string, runs one
 * command and disposes the connection before returning. The two Execute*WithThrow methods first
 * tag the session through SetExternalCluster, attach optional parameters and timeout, log the
 * outcome, and rethrow SqlException unless its Number is listed in ignoreErrors. The Try* variants
 * wrap those two and turn failures into a false flag. SqlReadQuery works differently: it sets no
 * session tag, hands the reader to a caller callback, and retries with a fixed pause instead of
 * throwing.
 */
namespace DorraTor.Data
{
    using Microsoft.Data.SqlClient;
    using Microsoft.Extensions.Logging;
    using DorraTor.Interfaces;
    using System;
    using System.Collections.Generic;
    public class SQLQuery : ISQLQuery
    {
        private ILogger logger;
        public SQLQuery(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Runs a command that returns no rows. queryDebugInfo defaults to the query text and is
        /// what the logs show, so a caller can pass a shorter label.
        /// </summary>
        public void ExecuteNonQueryWithThrow(string connectionString, string query, int? timeout = null, string queryDebugInfo = null, IEnumerable<SqlParameter> sqlParams = null, IEnumerable<int> ignoreErrors = null)
        {
            queryDebugInfo = queryDebugInfo ?? query;

            try
            {
                using (SqlConnection sqlConnection = ResolveDbConnection(connectionString))
                {
                    // The tag must go on this same open connection before the command runs,
                    // because session context lives only for that session.
                    SetExternalCluster(sqlConnection);
                    using (SqlCommand sqlCmd = new SqlCommand(query, sqlConnection))
                    {
                        if (sqlParams != null)
                        {
                            foreach (var par in sqlParams)
                            {
                                sqlCmd.Parameters.Add(par);
                            }
                        }
                        // A null timeout leaves the SqlCommand default of 30 seconds in place.
                        if (timeout != null)
                        {
                            sqlCmd.CommandTimeout = timeout.Value;
                        }
                        sqlCmd.ExecuteNonQuery();
                        logger.LogInformation("Succeeded: " + queryDebugInfo);
                        return;
                    }
                }
            }
            catch (SqlException sqlDbException)
            {
                // An error whose Number matches any entry in ignoreErrors counts as success.
                // Example: with ignoreErrors = {100, 200}, a failure numbered 200 is logged as
                // success and returns normally, while number 300 is logged as a warning and
                // rethrown.
                if (ignoreErrors != null)
                {
                    foreach (int error in ignoreErrors)
                    {
                        if (sqlDbException.Number == error)
                        {
                            logger.LogInformation($"Succeeded: ignore error({error}): {queryDebugInfo}");
                            return;
                        }
                    }
                }
                logger.LogWarning("AG DDL Failed: query ({0}) exception message {1}, state: {2}, Number: {3}, LineNumber{4}",
                queryDebugInfo, sqlDbException.Message, sqlDbException.State, sqlDbException.Number, sqlDbException.LineNumber);
                // throw keeps the original stack trace. Exceptions other than SqlException are not
                // caught here and reach the caller unlogged.
                throw;
            }
        }

        /// <summary>
        /// Creates and opens a new connection that the caller owns and must dispose. With
        /// resetConnection set, the pool for this connection string is cleared before opening, so
        /// the open does not get a previously pooled connection.
        /// </summary>
        public SqlConnection ResolveDbConnection(string connectionString, bool resetConnection = false)
        {
            var sqlConnection = new SqlConnection(connectionString);
            if (resetConnection)
            {
                SqlConnection.ClearPool(sqlConnection);
            }
            sqlConnection.Open();
            return sqlConnection;
        }
        /// <summary>
        /// Runs a reading query and passes the reader to f only when at least one row came back; f
        /// fills output through ref, and output is left untouched otherwise. Returns true when rows
        /// were found, or when NoDataSucceeded allows an empty result. SqlException never escapes:
        /// each failure is logged, decrements retryCount and is followed by a 5-second pause before
        /// the next try. Example: retryCount 3 gives at most three attempts and two pauses (10
        /// seconds) before returning false. A value of 1 or less still gives one attempt.
        /// </summary>
        public bool SqlReadQuery<T>(string connectionString, string query, string message, SqlReadQueryFunc<T> f, ref T output, int? timeout = null, bool resetConnection = false, int retryCount = 3, bool NoDataSucceeded = false)
        {
            bool runOnce = true;
            while (runOnce)
            {
                try
                {
                    using (SqlConnection conn = ResolveDbConnection(connectionString, resetConnection))
                    {
                        using (SqlCommand command = new SqlCommand(query, conn))
                        {
                            if (timeout != null)
                            {
                                command.CommandTimeout = timeout.Value;
                            }
                            using (SqlDataReader reader = command.ExecuteReader())
                            {
                                bool hasData = false;
                                if (reader.HasRows)
                                {
                                    f(ref output, reader);
                                    hasData = true;
                                }

                                logger.LogDebug($"{message} return hasData {hasData}");
                                reader.Close();
                                conn.Close();
                                // When resetting, the pool is cleared again after closing so this
                                // connection is not handed out again later.
                                if (resetConnection)
                                {
                                    SqlConnection.ClearPool(conn);
                                }
                                return hasData || NoDataSucceeded;
                            }
                        }
                    }
                }
                catch (SqlException sqlDbException)
                {
                    logger.LogWarning($"{message} sql exception message {sqlDbException.Message}, state: {sqlDbException.State}, Number: {sqlDbException.Number}, LineNumber{sqlDbException.LineNumber}");
                    --retryCount;
                    // runOnce doubles as the retry flag. It turns false once the count reaches
                    // zero, which ends the loop at the return false below.
                    runOnce = retryCount > 0;
                    // no more throw exception
                    if (runOnce)
                    {
                        System.Threading.Thread.Sleep(5 * 1000);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same as ExecuteNonQueryWithThrow but reports failure as false. Only SqlException is
        /// absorbed, so other exceptions still propagate, and an ignored error number still returns
        /// true.
        /// </summary>
        public bool TryExecuteNonQuery(string connectionString, string query, int? timeout = null, string queryDebugInfo = null, IEnumerable<SqlParameter> sqlParams = null, IEnumerable<int> ignoreErrors = null)
        {
            try
            {
                this.ExecuteNonQueryWithThrow(connectionString, query, timeout, queryDebugInfo, sqlParams, ignoreErrors);
                return true;
            }
            catch (SqlException) { }
            return false;

        }

        /// <summary>
        /// Returns the first column of the first row, cast directly to T. A database NULL comes
        /// back as DBNull, which does not cast to most T and raises the InvalidCastException
        /// handled below.
        /// </summary>
        public T ExecuteScalarWithThrow<T>(string connectionString, string query, int? timeout = null, string queryDebugInfo = null, IEnumerable<SqlParameter> sqlParams = null, IEnumerable<int> ignoreErrors = null)
        {
            queryDebugInfo = queryDebugInfo ?? query;

            try
            {
                using (SqlConnection sqlConnection = ResolveDbConnection(connectionString))
                {
                    SetExternalCluster(sqlConnection);
                    using (SqlCommand sqlCmd = new SqlCommand(query, sqlConnection))
                    {
                        if (sqlParams != null)
                        {
                            foreach (var par in sqlParams)
                            {
                                sqlCmd.Parameters.Add(par);
                            }
                        }
                        if (timeout != null)
                        {
                            sqlCmd.CommandTimeout = timeout.Value;
                        }
                        var result = (T)sqlCmd.ExecuteScalar();
                        logger.LogInformation($"ExecuteScalarWithThrow Succeeded: result: {result}, queryDebugInfo: {queryDebugInfo}");
                        return result;
                    }
                }
            }
            catch (SqlException sqlDbException)
            {
                // Unlike the non-query path, every SQL failure is logged at information level
                // before the ignore list is checked. An ignored number yields default(T), for
                // example 0 for int or null for string.
                logger.LogInformation("ExecuteScalarWithThrow Failed: query ({0}) exception message {1}, state: {2}, Number: {3}, LineNumber{4}",
                queryDebugInfo, sqlDbException.Message, sqlDbException.State, sqlDbException.Number, sqlDbException.LineNumber);

                if (ignoreErrors != null)
                {
                    foreach (int error in ignoreErrors)
                    {
                        if (sqlDbException.Number == error)
                        {
                            logger.LogInformation($"Succeeded: ignore error({error}): {queryDebugInfo}");
                            return default(T);
                        }
                    }
                }
                throw;
            }
            catch (InvalidCastException castException)
            {
                logger.LogWarning("ExecuteScalarWithThrow Failed: query ({0}) invalid cast exception message {1}",
                queryDebugInfo, castException.Message);
                throw;
            }

        }

        /// <summary>
        /// Catches every exception type, so a cast failure or a connection error also ends as
        /// (false, default(T)). An ignored SQL error gives (true, default(T)), which by value looks
        /// the same as a real default result.
        /// </summary>
        public (bool,T) TryExecuteScalar<T>(string connectionString, string query, int? timeout = null, string queryDebugInfo = null, IEnumerable<SqlParameter> sqlParams = null, IEnumerable<int> ignoreErrors = null)
        {
            try
            {
                T result = this.ExecuteScalarWithThrow<T>(connectionString, query, timeout, queryDebugInfo, sqlParams, ignoreErrors);
                return (true, result);
            }
            catch (Exception) { }
            return (false, default(T));
        }

        #region Set External Cluster
        /// <summary>
        /// Set the session context key external_cluster to 'yes' to mark the
        /// sql connection as external cluster.
        /// </summary>
        /// <param name="sqlConnection">SQL connection instance</param>
        private void SetExternalCluster(SqlConnection sqlConnection)
        {
            // The value stays on this session for the rest of the call, so later commands on the
            // same connection can read the external_cluster key with SESSION_CONTEXT.
            string query = "EXEC sp_set_session_context @key = N'external_cluster', @value = N'yes'";
            using (SqlCommand sqlCommand = new SqlCommand(query, sqlConnection))
            {
                sqlCommand.ExecuteNonQuery();
            }
        }
        #endregion

    }
}
