/*
 * Declares the SQL Server helper: a connection resolver, a read query that hands a SqlDataReader
 * to a callback, and non-query and scalar calls that report success with optional timeout,
 * parameters and ignorable error numbers.
 */
using Microsoft.Data.SqlClient;

namespace DorraTor.Interfaces
{
    /// <summary>
    /// The callback gets output by ref, so it can fill or replace the caller's value from the
    /// reader.
    /// </summary>
    public delegate void SqlReadQueryFunc<T>(ref T output, SqlDataReader reader);

    public interface ISQLQuery
    {
        SqlConnection ResolveDbConnection(string connectionString, bool resetConnection = false);
        bool SqlReadQuery<T>(string connectionString, string query, string message, SqlReadQueryFunc<T> f, ref T output, int? timeout = null, bool resetConnection = false, int retryCount = 3, bool NoDataSucceeded = false);
        bool TryExecuteNonQuery(string connectionString, string query, int? timeout = null, string? queryDebugInfo = null, IEnumerable<SqlParameter>? sqlParams = null, IEnumerable<int>? ignoreErrors = null);
        (bool, T) TryExecuteScalar<T>(string connectionString, string query, int? timeout = null, string? queryDebugInfo = null, IEnumerable<SqlParameter>? sqlParams = null, IEnumerable<int>? ignoreErrors = null);
    }
}
