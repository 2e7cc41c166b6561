/*
 * Watches one SQL Server instance from a background thread by streaming sp_server_diagnostics
 * result sets and turning them into a failover health verdict. Start launches the thread. Each
 * pass opens a connection, runs the procedure with a snapshot of interval and timeout, and parses
 * every result set into SServerDiagnostic rows that DiagnoseSqlServer maps to a
 * SqlServerHealthState. IsHealthy is set back to true only by Start, so once a diagnosis crosses
 * ServerFailureConditionLevel it stays false. Update raises refreshRequired under a lock to
 * restart the pass with new settings, and Stop cancels the loop's token.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Data.SqlClient;
using DorraTor.Interfaces;

namespace DorraTor.Models
{
    public class SqlServerDiagnose
    {
        /// <summary>
        /// Values run 0 to 3 in declaration order, and the state column is cast straight to this
        /// enum; only Error changes the diagnosis.
        /// </summary>
        private enum SqlServerComponentState : uint
        {
            Unknown,
            Clean,
            Warning,
            Error,
        }
        /// <summary>
        /// The numeric values matter because DiagnoseSqlServer compares them with
        /// ServerFailureConditionLevel. NoFailover is 0 and AnyQualifiedError is 5, and this code
        /// only produces NoFailover, CriticalError (3), ModerateError (4) and AnyQualifiedError
        /// (5).
        /// </summary>
        internal enum SqlServerHealthState : uint
        {
            NoFailover, // all good, No failover
            Down, // reported down by regular health check
            Unresponsive, // RHC - resource manager hit unexpected exception communicating with or getting state from the server
            CriticalError, //sp_diag: [instance,system,error] means: error within the SQL Server.
            ModerateError, //sp_diag: [instance,resource, Error]  means inconsistenent resource group hit the critical exception as error reponse codes. e.g. error code = 1470, escalation cannot tolerate more than 3 errors within the last 180 seconds), Restart unresponsive query workload.
            AnyQualifiedError, //sp_diag: [instance,query_processing,error] means   inconsistenent query_processing managed the errors as error reponse codes. e.g. error code = 1470, escalation cannot tolerate more than 3 errors within the last 180 seconds),   Restart unresponsive query workload.
        }
        /// <summary>
        /// Holds one row of a diagnostics result set. ToString gives the bracketed form used in
        /// warning logs.
        /// </summary>
        private struct SServerDiagnostic
        {
            /* componentType  componentName     state */
            internal string componentType;
            internal string componentName;
            internal SqlServerComponentState state;

            public override string ToString()
            {
                return $"[{componentType}, {componentName}, {state.ToString()}]";
            }
        }
        /// <summary>
        /// Overwritten for every diagnosed result set, so it reflects the latest reading, unlike
        /// IsHealthy, which latches.
        /// </summary>
        internal SqlServerHealthState SqlServerHealthStateValue { get; private set; }

        /// <summary>
        /// Replaced on each Start, so a restarted thread gets a token that is not already
        /// cancelled.
        /// </summary>
        private CancellationTokenSource terminatingSource = new CancellationTokenSource();
        private Thread? healthCheckThread;
        /// <summary>
        /// Set by Update and cleared by the loop when it takes its settings snapshot. A true value
        /// ends the current reading pass.
        /// </summary>
        private bool refreshRequired = true;
        private string connectionString;
        private uint intervalSeconds;
        private uint queryTimeout;
        internal bool IsHealthy { get; private set; } = true;
        /// <summary>
        /// With the default of 3, only CriticalError marks the server unhealthy.
        /// </summary>
        internal uint ServerFailureConditionLevel = 3;
        /// <summary>
        /// While this is blank, availability-group rows are ignored.
        /// </summary>
        internal string AgName = string.Empty;
        private ISQLQuery sqlQuery;
        private readonly ILogger logger;

        internal SqlServerDiagnose(ISQLQuery sqlQuery, uint intervalSeconds, uint queryTimeout, string connectionString, ILogger logger)
        {
            this.sqlQuery = sqlQuery;
            this.intervalSeconds = intervalSeconds;
            this.queryTimeout = queryTimeout;
            this.connectionString = connectionString;
            this.logger = logger;
            this.refreshRequired = true;
        }
        /// <summary>
        /// Does nothing while a thread is recorded. Otherwise it resets IsHealthy and starts a new
        /// reading thread with a fresh token.
        /// </summary>
        internal bool Start()
        {

            if (healthCheckThread == null)
            {
                terminatingSource = new CancellationTokenSource();
                var terminating = terminatingSource.Token;
                IsHealthy = true;
                healthCheckThread = new Thread(new ThreadStart(() =>
                {
                    ServerDiagnosesFunction(terminating);
                }));
                healthCheckThread.Start();
            }
            return true;
        }
        /// <summary>
        /// Cancels the token and drops the thread reference without waiting. The thread ends when
        /// it next checks cancellation, which can be only after a blocking read returns.
        /// </summary>
        internal bool Stop()
        {
            logger.LogInformation($"SqlServerDiagnose::Stop");
            if (healthCheckThread != null)
            {
                logger.LogInformation($"SqlServerDiagnose::Stop: cancel terminatingSource.");
                terminatingSource.Cancel();
                healthCheckThread = null;
            }
            return true;
        }

        /// <summary>
        /// Writes the three settings under the same lock the loop uses for its snapshot.
        /// refreshRequired is raised only if at least one value changed, so repeating the same
        /// values does not restart the query.
        /// </summary>
        internal void Update(uint intervalSeconds, uint queryTimeout, uint ServerFailureConditionLevel)
        {
            logger.LogInformation($"SqlServerDiagnose::Update: intervalSeconds:{intervalSeconds}, " +
                $"queryTimeout:{queryTimeout}, "
                + $"ServerFailureConditionLevel:{ServerFailureConditionLevel}."
                );
            lock (this)
            {
                if ((intervalSeconds != this.intervalSeconds) || (queryTimeout != this.queryTimeout)
                || (ServerFailureConditionLevel != this.ServerFailureConditionLevel)
                )
                {
                    this.intervalSeconds = intervalSeconds;
                    this.queryTimeout = queryTimeout;
                    this.ServerFailureConditionLevel = ServerFailureConditionLevel;
                    this.refreshRequired = true;
                }
            }
        }

        /// <summary>
        /// Reads the rows of the current result set by position: column 1 as type, column 2 as name
        /// and column 3 as state, with column 0 unread. Returns (true, list) when at least one row
        /// was read, and (false, null) when the set had no rows or a SqlException was raised here.
        /// Other exceptions propagate to the caller.
        /// </summary>
        private (bool ,IList<SServerDiagnostic>? ) Read_ServerDiagnosticsResultSet(SqlDataReader reader)
        {
            bool ret = false;
            List<SServerDiagnostic>? diagnostics = null;
            try
            {
                if (reader.HasRows)
                {
                    diagnostics = new List<SServerDiagnostic>();
                    while (reader.Read())
                    {
                        // create observation
                        var diag = new SServerDiagnostic();
                        diag.componentType = reader.GetSqlString(1).ToString();
                        diag.componentName = reader.GetSqlString(2).ToString();
                        diag.state = (SqlServerComponentState)(int)reader.GetSqlInt32(3);
                        diagnostics.Add(diag);
                        ret = true;
                    }
                }
                logger.LogInformation("SqlServerDiagnose::Read_ServerDiagnosticsResultSet: is succeeded, diagnostics size  = {0}, result = {1}", diagnostics?.Count ?? 0, ret);
                return (ret, diagnostics);
            }
            catch (SqlException sqlDbException)
            {
                logger.LogError("SqlServerDiagnose::Read_ServerDiagnosticsResultSet sql exception message {0}, state: {1},  Number: {2}, LineNumber{3}",
                    sqlDbException.Message, sqlDbException.State, sqlDbException.Number, sqlDbException.LineNumber);
            }
            return (false, null);
        }

        /// <summary>
        /// Runs until cancelled. Each pass starts one long-running procedure call and walks its
        /// result sets until none remain, cancellation is requested, or Update sets
        /// refreshRequired. Leaving the pass disposes the reader and connection, so the next pass
        /// starts over with fresh settings.
        /// </summary>
        private void ServerDiagnosesFunction(CancellationToken terminating)
        {
            while (!terminating.IsCancellationRequested)
            {
                try
                {
                    using (var conn = sqlQuery.ResolveDbConnection(connectionString, resetConnection: false))
                    {
                        uint currentIntervalSeconds, currentQueryTimeout;
                        // The snapshot is taken under the lock so a concurrent Update cannot mix
                        // old and new values. Clearing the flag here means only changes made after
                        // this point end the coming pass.
                        lock (this)
                        {
                            currentIntervalSeconds = intervalSeconds;
                            currentQueryTimeout = queryTimeout;
                            this.refreshRequired = false;
                        }
                        // The interval is a uint placed into the text, so it is always a plain
                        // non-negative number.
                        var commandText = $"EXEC sp_server_diagnostics @repeat_interval = {currentIntervalSeconds};";
                        try
                        {
                            using (SqlCommand command = new SqlCommand(commandText, conn))
                            {
                                command.CommandTimeout = (int)currentQueryTimeout;
                                using (SqlDataReader reader = command.ExecuteReader())
                                {
                                    var hasData = reader != null;
                                    logger.LogInformation($"SqlServerDiagnose::ServerDiagnosesFunction: ExecuteReader on {commandText} is {hasData} ");
                                    if (hasData && !terminating.IsCancellationRequested && reader != null)
                                    {
                                        do
                                        {
                                            IList<SServerDiagnostic>? diagnostics;
                                            (hasData, diagnostics) = this.Read_ServerDiagnosticsResultSet(reader);
                                            if (hasData && diagnostics != null)
                                            {
                                                DiagnoseSqlServer(diagnostics);
                                            }
                                            // NextResult waits for the procedure's next result
                                            // set, and false ends the pass.
                                            if (hasData) hasData = reader.NextResult();
                                        }
                                        while (hasData && !terminating.IsCancellationRequested && !refreshRequired);

                                    }
                                }
                            }
                        }
                        catch (SqlException sqlDbException)
                        {
                            // Command failures are only logged. The outer loop then reconnects at
                            // once, without the pause used for connection failures.
                            logger.LogWarning("SqlServerDiagnose::ServerDiagnosesFunction({0}) sql exception message {1}, state: {2},  Number: {3}, LineNumber{4}",
                                commandText, sqlDbException.Message, sqlDbException.State, sqlDbException.Number, sqlDbException.LineNumber);
                        }
                        catch (ArgumentOutOfRangeException ex)
                        {
                            logger.LogWarning($"SqlServerDiagnose::ServerDiagnosesFunction({commandText}) ArgumentOutOfRangeException (timeout) message {ex} ");
                        }
                    }
                }
                catch (SqlException sqlDbException)
                {
                    logger.LogError("SqlServerDiagnose::ServerDiagnosesFunction: reader.NextResult: sql exception message {0}, state: {1},  Number: {2}, LineNumber{3}",
                    sqlDbException.Message, sqlDbException.State, sqlDbException.Number, sqlDbException.LineNumber);

                    // Connection failures back off for half the interval, with a minimum of 1
                    // second, reading intervalSeconds directly rather than the snapshot. For
                    // example, 10 gives 5, 3 gives 1 by integer division, and 2 or less gives 1.
                    uint sleepSeconds = intervalSeconds > 2 ? intervalSeconds / 2 : 1;
                    if (!terminating.IsCancellationRequested)
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(sleepSeconds));
                    }
                }
            }
        }
        /// <summary>
        /// Folds one result set into a single state. Only Error rows count: instance rows named
        /// system, resource or query_processing, and availability-group rows whose name matches
        /// AgName case-insensitively. Other instance rows in Error are logged but change nothing.
        /// The method returns true in every case.
        /// </summary>
        bool DiagnoseSqlServer(IList<SServerDiagnostic> diagnostics)
        {
            bool systemHealth = true;
            bool resourceHealth = true;
            bool queryHealth = true;
            bool agHealth = true;
            foreach (var diagnostic in diagnostics)
            {
                if (diagnostic.componentType.Equals("instance", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (SqlServerComponentState.Error == diagnostic.state)
                    {
                        if (diagnostic.componentName.Equals("system", StringComparison.InvariantCultureIgnoreCase))
                        {
                            systemHealth = false;
                        }
                        else if (diagnostic.componentName.Equals("resource", StringComparison.InvariantCultureIgnoreCase))
                        {
                            resourceHealth = false;
                        }
                        else if (diagnostic.componentName.Equals("query_processing", StringComparison.InvariantCultureIgnoreCase))
                        {
                            queryHealth = false;
                        }
                        logger.LogWarning("SqlServerDiagnose::DiagnoseSqlServer:instance: found error on SServerDiagnostic: " + diagnostic.ToString());
                    }
                }
                else if (diagnostic.componentType.Equals("alwaysOn:AvailabilityGroup", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (!string.IsNullOrWhiteSpace(AgName)
                        && diagnostic.componentName.Equals(AgName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (SqlServerComponentState.Error == diagnostic.state)
                        {
                            agHealth = false;
                            logger.LogWarning("SqlServerDiagnose::DiagnoseSqlServer:AvailabilityGroup found error on SServerDiagnostic: " + diagnostic.ToString());
                        }
                    }
                }
            }
            // The if-chain picks the most severe failure: a system error outranks resource and
            // group errors, which outrank query processing.
            SqlServerHealthState localState = SqlServerHealthState.NoFailover;
            if (!systemHealth)
            {
                localState = SqlServerHealthState.CriticalError;
            }
            else if (!resourceHealth)
            {
                localState = SqlServerHealthState.ModerateError;
            }
            else if (!agHealth)
            {
                localState = SqlServerHealthState.ModerateError;
            }
            else if (!queryHealth)
            {
                localState = SqlServerHealthState.AnyQualifiedError;
            }
            this.SqlServerHealthStateValue = localState;
            // The state value is compared numerically with the level. Example: level 3 with
            // resource and query_processing errors gives ModerateError (4); since 4 > 3, IsHealthy
            // keeps its value, while level 4 or 5 would set it false.
            if ( (uint)localState <= ServerFailureConditionLevel && localState != SqlServerHealthState.NoFailover)
            {
                logger.LogError("SqlServerDiagnose::DiagnoseSqlServer reporting error. because {0} <= {1}", localState, ServerFailureConditionLevel);
                IsHealthy = false;
            }
            return true;
        }


    }
}
