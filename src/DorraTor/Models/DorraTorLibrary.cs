/*
 * Wraps T-SQL queries and commands about one SQL Server availability group, named by the item's
 * AgName, in helpers that return a success flag together with a value. Each helper builds a
 * connection string from the host, port, timeout and a two-line credentials file, then runs its
 * statement through ISQLQuery with the item's ActionTimeout. Queries that have a cached-DMV form
 * use it when SqlMajorVersion is at least MajorVersionToUseCachedDMV, so SqlMajorVersion must be
 * set first. Role-changing commands poll GetRole once a second until the wanted role appears, and
 * SqlServerAgLease runs a background thread that keeps renewing the write lease while its stored
 * role is primary.
 */
using DorraTor.Interfaces;
using DorraTorApi.Models;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace DorraTor.Models
{
    /// <summary>
    /// DorraTorLibrary
    /// </summary>
    public class DorraTorLibrary
    {
        #region Protected Members

        protected ILogger logger;
        protected ISQLQuery sqlQuery;
        protected IConfigurationRoot rootConfigure;
        protected bool SkipPreCheck;

        /// <summary>
        /// Supplies AgName and ActionTimeout to every query helper below, so it must be set before
        /// any of them is called.
        /// </summary>
        protected DorraTorItem _dorraTorItem;
        protected SqlServerDiagnose _sqlServerDiagnose;

        protected SqlServerAgLease _sqlServerAgLease;

        /// <summary>
        /// Hostname and SqlPort become the "Server=host,port" part of ConnectionString; the port
        /// defaults to 1433.
        /// </summary>
        protected string Hostname = string.Empty;
        protected uint SqlPort = 1433;
        /// <summary>
        /// Read again on every ConnectionString call, so every query opens and reads this file.
        /// </summary>
        protected string CredentialsFile = string.Empty;
        protected int ConnectionTimeout = 15;
        /// <summary>
        /// Left at zero until assigned, which makes every version-switched query take its legacy
        /// form.
        /// </summary>
        protected int SqlMajorVersion;
        /// <summary>
        /// Major version from which the sys.dm_hadr_cached_* views are queried instead of the joins
        /// over sys.availability_groups, and from which TEST_FAILOVER is issued.
        /// </summary>
        public const int MajorVersionToUseCachedDMV = 15;
        public const int OCF_SUCCESS = 0, OCF_FAILED = 1, OCF_RUNNING_PROMOTED = 8, OCF_FAILED_PROMOTED = 9;
        public const byte AvailabilityModeASYNCHRONOUS_COMMIT = 0, AvailabilityModeSYNCHRONOUS_COMMIT = 1, AvailabilityModeCONFIGURATION_ONLY = 4;
        /// <summary>
        /// Each health state takes its value from a DorraTorReturn promotion-score constant, so a
        /// state can be returned directly as a score.
        /// </summary>
        public enum HealthState : long { NO_ACTION = DorraTorReturn.PromotionScoreShouldNotBePromoted, DB_OFFLINE = DorraTorReturn.PromotionScoreCanFailover, OK = DorraTorReturn.PromotionScoreCanBePromoted, BEST = DorraTorReturn.PromotionScoreCurrentMaster }
        public enum HealthCheckLevel { SYSTEM = 5 }

        protected int DisablePrimaryOnQuorumTimeoutAfter = 60;
        protected uint ServerDiagnoseInterval = 30;
        protected uint ServerFailureConditionLevel = 3;
        protected uint SecondaryOfflineRetryMax = 2;
        protected uint RoleChangeWaitMin = 30;

        public DorraTorItem Item => _dorraTorItem;

        /// <summary>
        /// Doubles each occurrence of escapeChar and copies every other character unchanged: "a'b"
        /// with '\'' becomes "a''b" for use inside N'...' literals, and "x]y" with ']' becomes
        /// "x]]y" for use inside [...] identifiers. An empty name gives an empty string.
        /// </summary>
        public static string EscapeName(string name, char escapeChar)
        {
            var result = "";
            foreach (var ch in name)
            {
                result += ch;

                if (ch == escapeChar)
                {
                    result += escapeChar;
                }
            }
            return result;
        }

        /// <summary>
        /// Builds an encrypted connection string for dbName (master by default) from the
        /// credentials file on each call. It returns null when the user name or password line is
        /// blank or missing, and that null is passed unchanged into ISQLQuery by every caller here.
        /// </summary>
        protected string ConnectionString(string dbName = "master")
        {
            var (bRead, userName, password) = ReadCredentialsFile();
            if (bRead)
            {
                // TrustServerCertificate=True means the server certificate chain is not validated,
                // while Encrypt=True still requires an encrypted channel.
                var connectionString = $"Server={Hostname},{SqlPort};UID={userName};PWD={password};Connect Timeout={ConnectionTimeout};Database={dbName};Encrypt=True;TrustServerCertificate=True;";
                return connectionString;
            }
            else
            {
                logger.LogInformation("ConnectionString: ReadCredentialsFile return false for the file " + CredentialsFile);
            }
            return null;
        }

        /// <summary>
        /// Parse the output of SqlServerDiagnos to return sequence number for all replicas
        /// </summary>
        /// <param name="sequencesNumbers"></param>
        /// <param name="masterName"></param>
        /// <param name="logger"></param>
        /// <returns></returns>
        /// 
        protected static (bool successful, uint numSequenceNumbers, long maxSequenceNumber, long masterSequenceNumber) ParsedSequenceNumber(string sequencesNumbers, string masterName, ILogger logger)
        {
            // parse input as following
            // name="<name>" host="<host>" value="<sequence number>"
            logger.LogInformation("ParsedSequenceNumber: input: " + sequencesNumbers + " ");
            // The match is anchored at both ends, so a line must be exactly name="..." host="..."
            // value="digits". Group 1 is the host and group 2 is the value. Because input is split
            // on "\n" only, a line ending in "\r" from CRLF text does not match and is just
            // logged.
            const string pattern = "^name=\"[^\"]+\" host=\"([^\"]+)\" value=\"(\\d+)\"$";
            var regex = new Regex(pattern);
            // Zero marks "not found", so an input with no matching lines, or with no line for
            // masterName, returns zero for the max or master number while still reporting success.
            const long invalidSequenceNumber = 0;
            long maxSequenceNumber = invalidSequenceNumber;
            long masterSequenceNumber = invalidSequenceNumber;
            uint numSequenceNumbers = 0;
            foreach (var line in sequencesNumbers.Split("\n"))
            {
                var match = regex.Match(line);
                if (match.Success)
                {
                    var hostname = match.Groups[1].Value;
                    // The pattern ensures digits, so TryParse fails only on values too large for
                    // long or on non-ASCII digits that \d also accepts. Any such line aborts the
                    // whole parse with all zeros and false.
                    if (!long.TryParse(match.Groups[2].Value, out var sequenceNumber))
                    {
                        return (false, 0, 0, 0);
                    }
                    // Host names compare case-insensitively, and a blank masterName never matches.
                    // For example, lines for A=5 and B=7 with masterName "b" give (true, 2, 7, 7).
                    if (!String.IsNullOrWhiteSpace(masterName) && masterName.Equals(hostname, StringComparison.OrdinalIgnoreCase))
                    {
                        masterSequenceNumber = sequenceNumber;
                    }
                    if (maxSequenceNumber < sequenceNumber)
                    {
                        maxSequenceNumber = sequenceNumber;
                    }
                    numSequenceNumbers++;
                }
                else
                {
                    logger.LogWarning("ParsedSequenceNumber: line is not matched " + line);
                }
            }

            logger.LogInformation($"ParsedSequenceNumber: output: {numSequenceNumbers}, {maxSequenceNumber}, {masterSequenceNumber}");
            return (true, numSequenceNumbers, maxSequenceNumber, masterSequenceNumber);
        }

        /// <summary>
        /// Find a potential device for AutomaticPrimary from list of sequence numbers
        /// </summary>
        /// <param name="sequencesNumbers"></param>
        /// <param name="currentServer"></param>
        /// <param name="logger"></param>
        /// <returns></returns>
        protected static bool FindPrimaryCandidate(string sequencesNumbers, string currentServer, ILogger logger)
        {
            // parse input as following
            // name="<name>" host="<host>" value="<sequence number>"
            logger.LogInformation("FindPrimaryCandidate: input: " + sequencesNumbers + " ");
            // Uses the same line format as ParsedSequenceNumber. The method returns true at the
            // first matching line whose host is not currentServer and whose sequence number is
            // nonzero.
            const string pattern = "^name=\"[^\"]+\" host=\"([^\"]+)\" value=\"(\\d+)\"$";
            var regex = new Regex(pattern);
            foreach (var line in sequencesNumbers.Split("\n"))
            {
                var match = regex.Match(line);
                if (match.Success)
                {
                    var hostname = match.Groups[1].Value;
                    // A value that does not parse ends the search with false, even if a later line
                    // would have qualified.
                    if (!long.TryParse(match.Groups[2].Value, out var sequenceNumber))
                    {
                        return false;
                    }
                    if (!String.IsNullOrWhiteSpace(currentServer) && currentServer.Equals(hostname, StringComparison.OrdinalIgnoreCase))
                    {
                        logger.LogWarning("FindPrimaryCandidate: currentServer " + currentServer + " in the list skipped.");
                        continue;
                    }

                    // Example: with currentServer "A" and lines A=9, B=0, C=4, line A is skipped,
                    // B is passed over for being zero, and C returns true.
                    if (sequenceNumber != 0)
                    {
                        logger.LogWarning("FindPrimaryCandidate: found potential primary " + hostname + " in the list.");
                        return true;
                    }
                }
                else
                {
                    logger.LogWarning("FindPrimaryCandidate: line is not matched " + line);
                }
            }

            logger.LogInformation("FindPrimaryCandidate: no primary candidate found:");
            return false;
        }

        /// <summary>
        /// Find InstanceName of local machine
        /// </summary>
        /// <returns></returns>
        public (bool, string) GetServerInstanceName()
        {
            // Returns the executed flag and the scalar exactly as TryExecuteScalar gives them; no
            // check is made on the name.
            var query = "SELECT SERVERPROPERTY('ServerName')";
            var (bExecuted, InstanceName) = sqlQuery.TryExecuteScalar<string>(ConnectionString(), query, _dorraTorItem.ActionTimeout);
            return (bExecuted, InstanceName);
        }

        /// <summary>
        /// Get server product major version
        /// </summary>
        /// <returns></returns>
        protected (bool, int) GetProductMajorVersion()
        {
            // Yields the same kind of major version number that the query helpers compare with
            // MajorVersionToUseCachedDMV.
            var query = "SELECT CONVERT(INT, SERVERPROPERTY('ProductMajorVersion'))";
            var (bExecuted, sqlVersion) = sqlQuery.TryExecuteScalar<int>(ConnectionString(), query, _dorraTorItem.ActionTimeout);
            return (bExecuted, sqlVersion);
        }

        // Get the role of the local replica
        protected (bool, Byte) GetRole()
        {
            var queryWithCachedDMV = @"
select role from sys.dm_hadr_cached_replica_states where is_local = 1 and ag_name = N'" + EscapeName(Item.AgName, '\'') + "'";

            var queryLegacy = @"
SELECT ars.role
FROM
	sys.availability_groups ag
	INNER JOIN sys.dm_hadr_availability_replica_states ars ON ars.group_id = ag.group_id AND ars.is_local = 1
WHERE
	ag.name = N'" + EscapeName(Item.AgName, '\'') + "'";

            // The role byte comes either from the cached replica-state view or from the live
            // replica-state join, depending on SqlMajorVersion. In both forms the row is the local
            // replica of the group named by AgName.
            var result = sqlQuery.TryExecuteScalar<Byte>(ConnectionString(), (SqlMajorVersion >= MajorVersionToUseCachedDMV ? queryWithCachedDMV : queryLegacy), _dorraTorItem.ActionTimeout);
            return result;
        }

        // Get the availability mode of the local replica
        protected (bool success, Byte availabilityMode) GetAvailabilityMode()
        {
            string queryCachedDMV = "select availability_mode from sys.dm_hadr_cached_replica_states where is_local = 1 and ag_name = N'" + EscapeName(Item.AgName, '\'') + "'";
            string queryLegacy = @"
SELECT ar.availability_mode
FROM
	sys.availability_groups ag
	INNER JOIN sys.dm_hadr_availability_replica_states ars ON ars.group_id = ag.group_id AND ars.is_local = 1
	INNER JOIN sys.availability_replicas ar ON ar.replica_id = ars.replica_id
WHERE
	ag.name = N'" + EscapeName(Item.AgName, '\'') + "'";

            // The returned byte can be compared with the AvailabilityMode constants of this class
            // (0, 1 and 4).
            var result = sqlQuery.TryExecuteScalar<Byte>(ConnectionString(), (SqlMajorVersion >= MajorVersionToUseCachedDMV ? queryCachedDMV : queryLegacy), _dorraTorItem.ActionTimeout);
            return result;
        }


        // Get current configuration commit start time
        protected (bool succeeded, DateTime commitStartTime) GetCurrentConfigurationCommitStartTime()
        {
            var query = @"
SELECT ars.current_configuration_commit_start_time_utc
FROM
	sys.availability_groups ag
	INNER JOIN sys.dm_hadr_availability_replica_states ars ON ars.group_id = ag.group_id AND ars.is_local = 1
WHERE
	ag.name = N'" + EscapeName(Item.AgName, '\'') + "'";

            var lastConfigureTime = default(DateTime);
            // The reader callback first sets DateTime.MaxValue, so a query with no row or a NULL
            // start time yields MaxValue rather than default(DateTime). The value the callback
            // assigns comes back through lastConfigureTime.
            bool bExecuted = sqlQuery.SqlReadQuery<DateTime>(ConnectionString(), query, "GetCurrentConfigurationCommitStartTime", (ref DateTime configureTime, SqlDataReader reader) =>
            {
                configureTime = DateTime.MaxValue;
                if (reader.Read())
                {
                    System.Data.SqlTypes.SqlDateTime startTime = reader.GetSqlDateTime(0);
                    if (!startTime.IsNull)
                    {
                        configureTime = startTime.Value;
                    }
                }
            }, ref lastConfigureTime, _dorraTorItem.ActionTimeout);
            return (bExecuted, lastConfigureTime);
        }

        protected bool SetRoleToSecondaryAndWait()
        {
            logger.LogInformation("SetRoleToSecondaryAndWait");

            // The name is escaped with ']' because it sits inside a bracketed identifier rather
            // than a string literal.
            var query = "ALTER AVAILABILITY GROUP [" + EscapeName(Item.AgName, ']') + "] SET (ROLE = SECONDARY)";

            // If the ALTER fails, false is returned at once without waiting for the role.
            bool result = sqlQuery.TryExecuteNonQuery(ConnectionString(), query, _dorraTorItem.ActionTimeout);
            if (!result)
            {
                return false;
            }

            // The ALTER alone is not taken as success; the method also waits until the local
            // replica reports the secondary role.
            result = WaitUntilRoleSatisfies((byte)ReplicaRole.RoleSECONDARY);
            if (!result)
            {
                logger.LogError("SetRoleToSecondaryAndWait->WaitUntilRoleSatisfies return failed.");
            }

            return result;
        }

        bool WaitUntilRoleSatisfies(Byte desiredRole)
        {
            // The deadline is ActionTimeout seconds from now. With an ActionTimeout of zero the
            // loop body never runs, so the result is false even when the role already matches.
            DateTime timeoutDateTime = DateTime.UtcNow.Add(TimeSpan.FromSeconds(_dorraTorItem.ActionTimeout));
            for (DateTime now = DateTime.UtcNow; now < timeoutDateTime; now = DateTime.UtcNow)
            {
                var (success, role) = GetRole();
                if (success == false)
                {
                    // A failed role query ends the wait at once instead of being retried on the
                    // next tick.
                    return false;
                }

                if (role == desiredRole)
                {
                    return true;
                }

                // Each one-second poll opens a new query, and so also rereads the credentials
                // file.
                Thread.Sleep(1000);
            }

            return false;
        }

        protected (bool, long) GetSequenceNumber()
        {
            string queryCachedDMV = "\nSELECT sequence_number from sys.dm_hadr_cached_replica_states where is_local = 1 and ag_name = N'" + EscapeName(Item.AgName, '\'') + "'";
            string queryLegacy = @"
SELECT ag.sequence_number FROM sys.availability_groups ag WHERE ag.name = N'" + EscapeName(Item.AgName, '\'') + "'";

            // Both forms read the sequence number of the named group; the cached form adds the
            // local-replica filter.
            var result = sqlQuery.TryExecuteScalar<long>(ConnectionString(), (SqlMajorVersion >= MajorVersionToUseCachedDMV ? queryCachedDMV : queryLegacy), _dorraTorItem.ActionTimeout);
            return result;
        }

        protected bool OfflinePrimaryAndWait(bool fNeedWait = true)
        {
            // Takes the group offline. When fNeedWait is false, only the result of the ALTER is
            // returned.
            var query = "ALTER AVAILABILITY GROUP [" + EscapeName(Item.AgName, ']') + "] OFFLINE";

            bool result = sqlQuery.TryExecuteNonQuery(ConnectionString(), query, _dorraTorItem.ActionTimeout);
            if (result && fNeedWait)
            {
                // After going offline, the local replica is expected to report the resolving role.
                result = WaitUntilRoleSatisfies((byte)ReplicaRole.RoleRESOLVING);
                if (!result)
                {
                    logger.LogError("OfflinePrimaryAndWait->WaitUntilRoleSatisfies return failed.");
                }
            }
            return result;
        }

        protected bool Failover(bool fTest = false)
        {
            var query = "ALTER AVAILABILITY GROUP [" + EscapeName(Item.AgName, ']') + "] FAILOVER";
            var query_test = "ALTER AVAILABILITY GROUP [" + EscapeName(Item.AgName, ']') + "] TEST_FAILOVER";

            // Below the cached-DMV version a test failover sends nothing and reports success.
            if (fTest && SqlMajorVersion < MajorVersionToUseCachedDMV)
            {
                return true;
            }

            // Error number 41122 is passed in the ignore list of TryExecuteNonQuery for both the
            // real and the test failover.
            List<int> ignoreErrors = new List<int>() { 41122 };
            var result = sqlQuery.TryExecuteNonQuery(ConnectionString(), fTest ? query_test: query, _dorraTorItem.ActionTimeout, null, null, ignoreErrors);
            // Only a real failover waits for the local replica to become primary; a test failover
            // returns the ALTER result alone.
            if (result && !fTest)
            {
                result = WaitUntilRoleSatisfies((byte)ReplicaRole.RolePRIMARY);
                if (!result)
                {
                    logger.LogError("Failover->WaitUntilRoleSatisfies return failed.");
                }
            }
            return result;
        }

        // Check if database level failover is enabled
        protected (bool succeeded, bool dbFailover) GetDBFailoverMode()
        {
            // This method and the two after it read sys.availability_groups directly in every
            // version, with no cached-DMV variant.
            string query = "SELECT ag.db_failover FROM sys.availability_groups ag WHERE ag.name = N'" + EscapeName(Item.AgName, '\'') + "'";
            var result = sqlQuery.TryExecuteScalar<bool>(ConnectionString(), query, _dorraTorItem.ActionTimeout);
            return result;
        }

        protected (bool succeeded, int ms) GetHealthCheckTimeoutInMS()
        {
            string query = "SELECT ag.health_check_timeout FROM sys.availability_groups ag WHERE ag.name = N'" + EscapeName(Item.AgName, '\'') + "'";
            var result = sqlQuery.TryExecuteScalar<int>(ConnectionString(), query, _dorraTorItem.ActionTimeout);
            return result;
        }

        protected (bool succeeded, int level) GetFailureConditionLevel()
        {
            string query = "SELECT ag.failure_condition_level FROM sys.availability_groups ag WHERE ag.name = N'" + EscapeName(Item.AgName, '\'') + "'";
            var result = sqlQuery.TryExecuteScalar<int>(ConnectionString(), query, _dorraTorItem.ActionTimeout);
            return result;
        }

        protected bool UpdateExternalLease(long primaryWriteLeaseDuration)
        {
            // Issues the same write-lease statement as SqlServerAgLease.UpdateExternalLease, but
            // with ActionTimeout as the timeout argument instead of the lease update interval.
            var query = $"ALTER AVAILABILITY GROUP [{EscapeName(Item.AgName, ']')}] SET (WRITE_LEASE_VALIDITY = {primaryWriteLeaseDuration})";

            List<int> ignoreErrors = new List<int>() { 47116, 47119 };

            return sqlQuery.TryExecuteNonQuery(ConnectionString(), query, _dorraTorItem.ActionTimeout, null, null, ignoreErrors);
        }

        protected (bool, int) GetNumSyncCommitReplicas()
        {
            // Counts every replica in mode 1, including the local one, which is why
            // SetOrGetRequiredSynchronizedSecondariesToCommit subtracts one.
            string query = @"
SELECT COUNT(*)
FROM
	sys.availability_replicas ar
	INNER JOIN sys.availability_groups ag ON ar.group_id = ag.group_id
WHERE ag.name = N'" + EscapeName(Item.AgName, '\'') + "' AND ar.availability_mode = 1";   // 1: AvailabilityMode = SYNCHRONOUS_COMMIT

            var (bSuccess, numReplicas) = sqlQuery.TryExecuteScalar<int>(ConnectionString(), query, _dorraTorItem.ActionTimeout);

            return (bSuccess, numReplicas);
        }

        /// <summary>
        /// Get number of connected commit replicas except current one
        /// </summary>
        /// <returns>true | false</returns>
        protected (bool success, int numReplicas) GetNumRemoteSyncCommitAndConfigurationOnlyReplicas(bool isCurrentAsync = false)
        {
            // Counts replicas in modes 1 and 4, which are AvailabilityModeSYNCHRONOUS_COMMIT and
            // AvailabilityModeCONFIGURATION_ONLY here, the local one included when it has one of
            // those modes.
            string query = @"
SELECT COUNT(*) FROM 
	sys.availability_replicas ar
	INNER JOIN sys.availability_groups ag ON ar.group_id = ag.group_id
WHERE ar.availability_mode IN (1, 4) and ag.name = N'" + EscapeName(Item.AgName, '\'') + "'";

            var (bSuccess, numReplicas) = sqlQuery.TryExecuteScalar<int>(ConnectionString(), query, _dorraTorItem.ActionTimeout);

            if (bSuccess)
            {
                // When the local replica is not async it should be in the count, so a count of
                // zero is reported as a failure.
                if (numReplicas == 0 && !isCurrentAsync)
                {
                    return (false, 0);
                }

                if (!isCurrentAsync)
                {
                    // Removes the local replica from the count. For example, 3 matching replicas
                    // give 2 when isCurrentAsync is false and 3 when it is true.
                    numReplicas--;
                }
            }

            return (bSuccess, numReplicas);
        }

        /// <summary>
        /// Get number of connected healthy commit replicas except current one
        /// https://docs.microsoft.com/en-us/dotnet/api/microsoft.sqlserver.management.smo.syncavailabilitymode
        /// syncavailabilitymode enum
        /// synchronouscommit 1
        /// https://docs.microsoft.com/en-us/dotnet/api/microsoft.sqlserver.management.smo.availabilityreplicarole
        /// primary 1
        /// </summary>
        /// <returns>true | false</returns>
        protected (bool, int) GetNumRemoteSyncCommitHealthyReplicas()
        {
            // server role 1 means primary
            // synchronouscommit 1
            string queryWithCachedDMV = @"
SELECT COUNT(*)
FROM
	sys.dm_hadr_cached_replica_states
WHERE ag_name = N'" + EscapeName(Item.AgName, '\'') + @"' and is_local = 0 and availability_mode = 1 and synchronization_health = 2
";
            // Both forms count only remote (is_local = 0) replicas in mode 1 whose
            // synchronization_health is 2.
            string query = @"
SELECT COUNT(*)
FROM
	sys.dm_hadr_availability_replica_states ars
	INNER JOIN sys.availability_groups ag ON ars.group_id = ag.group_id
	INNER JOIN sys.availability_replicas ar ON ar.replica_id = ars.replica_id
WHERE ag.name = N'" + EscapeName(Item.AgName, '\'') + @"' and ars.is_local = 0 and ar.availability_mode = 1 and ars.synchronization_health = 2
";

            var (bSuccess, numReplicas) = sqlQuery.TryExecuteScalar<int>(ConnectionString(), (SqlMajorVersion >= MajorVersionToUseCachedDMV ? queryWithCachedDMV : query), _dorraTorItem.ActionTimeout);

            return (bSuccess, numReplicas);
        }

        protected (bool successful, int numDbNotOnline) GetAgDbNotOnlineCount()
        {
            // The cached form joins databases by name through DB_NAME, while the legacy form joins
            // by database_id. Both count local databases of the group whose sys.databases state is
            // nonzero.
            string queryCachedDMV = @"
SELECT COUNT(*)
FROM 
	sys.dm_hadr_cached_database_replica_states drs 
	INNER JOIN sys.databases dbs on drs.ag_db_name = DB_NAME(dbs.database_id)
where drs.ag_name = N'" + EscapeName(Item.AgName, '\'') + @"' and dbs.state <> 0 and drs.is_local = 1
";

            string query = @"
SELECT COUNT(*)
FROM
	sys.dm_hadr_database_replica_states drs
	INNER JOIN sys.availability_groups ag ON drs.group_id = ag.group_id
	INNER JOIN sys.databases dbs on drs.database_id =  dbs.database_id
where ag.name = N'" + EscapeName(Item.AgName, '\'') + @"' and dbs.state <> 0 and drs.is_local = 1
";
            var (bSuccess, numDBOffline) = sqlQuery.TryExecuteScalar<int>(ConnectionString(), (SqlMajorVersion >= MajorVersionToUseCachedDMV ? queryCachedDMV : query), _dorraTorItem.ActionTimeout);
            return (bSuccess, numDBOffline);
        }

        /// <summary>
        /// Returns ceil(n/2) through integer division, except that 1 maps to 0. Examples: 0→0, 1→0,
        /// 2→1, 3→2, 4→2. A negative count is returned unchanged for the caller to handle.
        /// </summary>
        protected int CalculateRequiredSynchronizedSecondariesToCommit(int numReplicas)
        {
            // numReplica shouldn't be negative
            if (numReplicas < 0)
            {
                return numReplicas;
            }

            if (numReplicas == 1)
            {
                return 0;
            }

            return (numReplicas + 1) / 2;
        }

        protected (bool succeeded, int numSecondaryToCommit) SetOrGetRequiredSynchronizedSecondariesToCommit(int requiredSyncSecondaryReplicaCount, bool fSet = true)
        {
            // A nonnegative request is used exactly as given; only a negative value triggers the
            // computation below.
            var numSecondaryToCommit = requiredSyncSecondaryReplicaCount;

            // when required count -1, try to get SYNCHRONOUS_COMMIT count
            if (requiredSyncSecondaryReplicaCount < 0)
            {
                var (bSuccess, syncCommitCount) = GetNumSyncCommitReplicas();
                if (!bSuccess)
                {
                    logger.LogError("SetOrGetRequiredSynchronizedSecondariesToCommit: GetNumSyncCommitReplicas failed.");
                    return (false, 0);
                }

                logger.LogInformation($"SetOrGetRequiredSynchronizedSecondariesToCommit: Ag has {syncCommitCount} SYNCHRONOUS_COMMIT replicas");

                // Subtracts one for the local replica before applying the formula. For example, 4
                // synchronous replicas give 3 secondaries and a result of 2, and 2 synchronous
                // replicas give 1 secondary and a result of 0.
                numSecondaryToCommit = CalculateRequiredSynchronizedSecondariesToCommit(syncCommitCount - 1);
                if (numSecondaryToCommit < 0)
                {
                    // Reached when no synchronous replicas were counted: 0 - 1 = -1 passes through
                    // the calculation unchanged and is clamped to 0 here.
                    numSecondaryToCommit = 0;
                }
            }

            if (fSet)
            {
                var query = $"ALTER AVAILABILITY GROUP [{EscapeName(Item.AgName, ']')}] SET (REQUIRED_SYNCHRONIZED_SECONDARIES_TO_COMMIT = {numSecondaryToCommit})";

                // The computed number is returned even when the ALTER fails, so callers must check
                // the flag.
                return (sqlQuery.TryExecuteNonQuery(ConnectionString(), query, _dorraTorItem.ActionTimeout), numSecondaryToCommit);
            }

            // With fSet false this is a dry run that only reports the number that would be set.
            return (true, numSecondaryToCommit);
        }

        /// <summary>
        /// Read Credentials File
        /// </summary>
        /// <returns>(bool, string username, string password)</returns>
        private (bool, string, string) ReadCredentialsFile()
        {
            // Opening a missing file throws, and that exception leaves ConnectionString rather
            // than turning into a false result.
            using (StreamReader sr = new StreamReader(CredentialsFile))
            {
                // userName is the 1st line
                string userName = sr.ReadLine();

                // password is the 2nd line
                string password = sr.ReadLine();
                // ReadLine returns null past the end of the file, so a file with fewer than two
                // lines, or with a blank line, fails this test.
                return (!String.IsNullOrWhiteSpace(userName) && !String.IsNullOrWhiteSpace(password), userName, password);
            }
        }

        #endregion
    }

    /// <summary>
    /// Holds the lease settings and role for one group together with a worker thread. Update and
    /// the worker loop share those fields under lock(this).
    /// </summary>
    public class SqlServerAgLease
    {
        private int leaseSeconds;
        private int leaseUpdateIntervalSeconds;
        /// <summary>
        /// Starts at zero and changes only through Update; the worker renews the lease only when
        /// this equals RolePRIMARY.
        /// </summary>
        private Byte role;

        private string AgName;
        /// <summary>
        /// Fixed at construction, so a later change to the credentials file does not reach the
        /// lease thread.
        /// </summary>
        private string ConnectionString;

        private ISQLQuery SqlQuery;
        private ILogger Logger;

        private Thread leaseRenewThread;
        /// <summary>
        /// Stops the worker and also serves as its interval timer, so setting it wakes the worker
        /// at once instead of after the wait.
        /// </summary>
        private ManualResetEvent terminatingEvent = new ManualResetEvent(false);

        internal SqlServerAgLease(ISQLQuery sqlQuery,
            int leaseSeconds, int leaseUpdateIntervalSeconds, string agName,  string connectionString, ILogger logger)
        {
            this.SqlQuery = sqlQuery;
            this.AgName = agName;
            this.ConnectionString = connectionString;

            // Both values are clamped to at least one second, matching the clamping in Update so
            // the change test there compares like values.
            this.leaseSeconds = Math.Max(leaseSeconds, 1);
            this.leaseUpdateIntervalSeconds = Math.Max(leaseUpdateIntervalSeconds, 1);
            this.Logger = logger;
        }

        internal bool Start()
        {
            Logger.LogInformation($"SqlServerAgLease::Start: set terminatingEvent to false.");
            // The event is reset before the thread check, so calling Start while the thread runs
            // only clears any pending stop. At most one worker thread exists.
            this.terminatingEvent.Reset();

            if (this.leaseRenewThread == null)
            {
                this.leaseRenewThread = new Thread(() => { RenewPrimaryLease(); });
                // As a background thread it does not keep the process alive on exit.
                this.leaseRenewThread.IsBackground = true;
                this.leaseRenewThread.Start();
            }
            return true;
        }

        internal void Stop()
        {
            Logger.LogInformation($"SqlServerAgLease::Stop: set terminatingEvent to true.");
            // Setting the event wakes the worker's wait, so the loop exits after at most its
            // current iteration.
            this.terminatingEvent.Set();

            if (this.leaseRenewThread != null)
            {
                // Join blocks until any renewal already in progress, including its SQL call,
                // finishes. Clearing the field afterwards lets a later Start create a new thread.
                leaseRenewThread.Join();
                this.leaseRenewThread = null;
            }
        }

        internal bool Update(int leaseSeconds, int leaseUpdateIntervalSeconds, Byte role)
        {
            Logger.LogInformation($"SqlServerAgLease::Update: {leaseSeconds}, {leaseUpdateIntervalSeconds}, {role}.");
            // Taking the lock makes Update wait for a renewal in progress, since the worker holds
            // the same lock during its SQL call.
            lock (this)
            {
                int leaseSecondsMax = Math.Max(leaseSeconds, 1);
                int leaseUpdateIntervalSecondsMax = Math.Max(leaseUpdateIntervalSeconds, 1);
                if (leaseSecondsMax != this.leaseSeconds || leaseUpdateIntervalSecondsMax != this.leaseUpdateIntervalSeconds || role != this.role)
                {
                    this.leaseSeconds = leaseSecondsMax;
                    this.leaseUpdateIntervalSeconds = leaseUpdateIntervalSecondsMax;
                    this.role = role;

                    // A change into or within the primary role renews the lease at once instead of
                    // waiting for the worker's next tick. The result is ignored, so Update always
                    // returns true.
                    if (role == (byte)ReplicaRole.RolePRIMARY)
                    {
                        UpdateExternalLease(this.leaseSeconds);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// periodically renew lease for Primary replica, This function doesn't do the off-lining
        /// </summary>
        private void RenewPrimaryLease()
        {
            // Starting at zero makes the first renewal run as soon as the thread starts.
            int waitTimeInSeconds = 0;
            while (!this.terminatingEvent.WaitOne(TimeSpan.FromSeconds(waitTimeInSeconds)))
            {
                lock (this)
                {
                    DateTime timerNow = DateTime.UtcNow;

                    if (role == (byte)ReplicaRole.RolePRIMARY)
                    {
                        Logger.LogInformation($"SqlServerAgLease::RenewPrimaryLease: UpdateExternalLease to {this.leaseSeconds} seconds.");
                        var result = this.UpdateExternalLease(this.leaseSeconds);
                        Logger.LogInformation($"SqlServerAgLease::RenewPrimaryLease: UpdateExternalLease return {result}.");
                    }

                    // The elapsed time is truncated to whole seconds.
                    int timeTakesInSeconds = (int) (DateTime.UtcNow - timerNow).TotalSeconds;

                    // Subtracting the time spent keeps renewals about one interval apart. For
                    // example, with an interval of 10 a 3-second call gives a 7-second wait, and a
                    // 12-second call gives no wait.
                    waitTimeInSeconds = this.leaseUpdateIntervalSeconds > timeTakesInSeconds ? this.leaseUpdateIntervalSeconds - timeTakesInSeconds : 0;
                    Logger.LogInformation($"SqlServerAgLease::RenewPrimaryLease: waitTimeInSeconds {waitTimeInSeconds}, timeTakesInSeconds {timeTakesInSeconds}.");
                }
            }
        }

        /// <summary>
        /// Update the write lease validity of the availability group
        /// </summary>
        /// <param name="primaryWriteLeaseDuration"></param>
        /// <returns></returns>
        private bool UpdateExternalLease(long primaryWriteLeaseDuration)
        {
            // The group name is bracket-escaped with the shared EscapeName helper.
            var query = $"ALTER AVAILABILITY GROUP [{DorraTorLibrary.EscapeName(AgName, ']')}] SET (WRITE_LEASE_VALIDITY = {primaryWriteLeaseDuration})";

            List<int> ignoreErrors = new List<int>() { 47116, 47119 };

            // The update interval is passed as the timeout argument, and errors 47116 and 47119
            // are passed in the ignore list.
            return this.SqlQuery.TryExecuteNonQuery(ConnectionString, query, this.leaseUpdateIntervalSeconds, null, null, ignoreErrors);
        }
    }
}
