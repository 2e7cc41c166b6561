// Stand-in for SQL Server: answers the T-SQL statements that DorraTor sends, from the stand-in's state.
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    internal sealed class StandInSql
    {
        const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        static readonly Regex Alter = new(@"^ALTER AVAILABILITY GROUP \[((?:[^\]]|\]\])+)\] (.+)$", Options);
        static readonly Regex Select = new(@"^SELECT (.+?) FROM (.+)$", Options);
        static readonly Regex AgNameLiteral = new(@"name = N'((?:[^']|'')*)'", Options);
        static readonly Regex SetNumber = new(@"^SET \((WRITE_LEASE_VALIDITY|REQUIRED_SYNCHRONIZED_SECONDARIES_TO_COMMIT) = (\d+)\)$", Options);
        static readonly Regex Diagnostics = new(@"^EXEC sp_server_diagnostics @repeat_interval = (\d+);?$", Options);

        // The AG columns that the SELECTs read: their type and where the state holds them.
        static readonly Dictionary<string, (SqlType type, Func<StandInState, object?> value)> Columns = new()
        {
            ["role"] = (SqlType.TinyInt, s => s.Role),
            ["availability_mode"] = (SqlType.TinyInt, s => s.AvailabilityMode),
            ["sequence_number"] = (SqlType.BigInt, s => s.SequenceNumber),
            ["current_configuration_commit_start_time_utc"] = (SqlType.DateTime, s => s.ConfigurationCommitStartTime),
            ["db_failover"] = (SqlType.Bit, s => s.DbFailover),
            ["health_check_timeout"] = (SqlType.Int, s => s.HealthCheckTimeout),
            ["failure_condition_level"] = (SqlType.Int, s => s.FailureConditionLevel),
        };

        readonly StandInServer server;
        StandInState State => server.State;

        public StandInSql(StandInServer server)
        {
            this.server = server;
        }

        // The repeat interval of an sp_server_diagnostics call, or null for any other statement.
        public static int? DiagnosticsInterval(string statement)
        {
            var match = Diagnostics.Match(statement);
            return match.Success ? int.Parse(match.Groups[1].Value) : null;
        }

        public static string Normalize(string text) => Regex.Replace(text.Trim(), @"\s+", " ");

        public void Execute(string statement, TdsTokens reply)
        {
            lock (State)
            {
                // Session context is acknowledged but not stored, unlike SQL Server, where
                // SESSION_CONTEXT then returns the value.
                if (statement.StartsWith("EXEC sp_set_session_context ", StringComparison.OrdinalIgnoreCase))
                {
                    reply.Done(0, 0);
                }
                else if (statement.Equals("SELECT SERVERPROPERTY('ServerName')", StringComparison.OrdinalIgnoreCase))
                {
                    reply.Scalar("", SqlType.NVarChar, true, State.ServerName);
                }
                else if (statement.Equals("SELECT CONVERT(INT, SERVERPROPERTY('ProductMajorVersion'))", StringComparison.OrdinalIgnoreCase))
                {
                    reply.Scalar("", SqlType.Int, true, State.ProductMajorVersion);
                }
                else if (Alter.Match(statement) is { Success: true } alter)
                {
                    AlterAvailabilityGroup(alter.Groups[1].Value.Replace("]]", "]"), alter.Groups[2].Value, reply);
                }
                else if (Select.Match(statement) is { Success: true } select)
                {
                    SelectFromAvailabilityGroup(select.Groups[1].Value, select.Groups[2].Value, reply);
                }
                else
                {
                    // Any statement not matched above gets error 102 naming its first word,
                    // whereas SQL Server parses full T-SQL and runs a valid statement of another
                    // shape.
                    SyntaxError(statement, reply);
                }
            }
        }

        void SyntaxError(string statement, TdsTokens reply)
        {
            reply.Error(102, $"Incorrect syntax near '{statement.Split(' ')[0]}'.", State.ServerName, 15);
        }

        bool IsOurAg(string name) => name.Equals(State.AgName, StringComparison.OrdinalIgnoreCase);

        void AlterAvailabilityGroup(string agName, string action, TdsTokens reply)
        {
            if (!IsOurAg(agName) || !State.AlterPermission)
            {
                reply.Error(15151, $"Cannot alter the availability group '{agName}', because it does not exist or you do not have permission.", State.ServerName);
                return;
            }
            var set = SetNumber.Match(action);
            switch (action.ToUpperInvariant())
            {
                case "SET (ROLE = SECONDARY)":
                    ChangeRole(2);
                    break;
                case "OFFLINE":
                    ChangeRole(0);
                    break;
                case "FAILOVER":
                    ChangeRole(1);
                    break;
                case "TEST_FAILOVER" when State.ProductMajorVersion < 15:
                    SyntaxError(action, reply);
                    return;
                case "TEST_FAILOVER":
                    if (State.Role != 2 || State.AvailabilityMode != 1 || !State.Synchronized)
                    {
                        reply.Error(41142, $"The availability replica for availability group '{agName}' on this instance cannot become the primary replica: it is not a synchronized synchronous-commit secondary.", State.ServerName);
                        return;
                    }
                    break;
                case var _ when set.Success && set.Groups[1].Value.Equals("WRITE_LEASE_VALIDITY", StringComparison.OrdinalIgnoreCase):
                    State.WriteLeaseValidity = long.Parse(set.Groups[2].Value);
                    server.Print($"state: write_lease_validity = {State.WriteLeaseValidity}");
                    break;
                case var _ when set.Success:
                    State.RequiredSynchronizedSecondariesToCommit = int.Parse(set.Groups[2].Value);
                    server.Print($"state: required_synchronized_secondaries_to_commit = {State.RequiredSynchronizedSecondariesToCommit}");
                    break;
                default:
                    SyntaxError(action, reply);
                    return;
            }
            reply.Done(0, 0);
        }

        void ChangeRole(byte role)
        {
            server.Print($"state: role {State.Role} -> {role}");
            State.Role = role;
        }

        void SelectFromAvailabilityGroup(string expression, string rest, TdsTokens reply)
        {
            if (State.ProductMajorVersion < 15 && rest.Contains("dm_hadr_cached_", StringComparison.OrdinalIgnoreCase))
            {
                reply.Error(208, "Invalid object name 'sys.dm_hadr_cached_replica_states'.", State.ServerName);
                return;
            }
            var agName = AgNameLiteral.Match(rest);
            if (!agName.Success)
            {
                SyntaxError(rest, reply);
                return;
            }
            bool ours = IsOurAg(agName.Groups[1].Value.Replace("''", "'"));
            // The answer depends only on the selected column and a few substrings of the FROM and
            // WHERE text, whereas SQL Server evaluates the whole query against its catalog views.
            var column = expression.Substring(expression.IndexOf('.') + 1).ToLowerInvariant();
            switch (column)
            {
                case "count(*)" when rest.Contains("dbs.state <> 0", StringComparison.OrdinalIgnoreCase):
                    reply.Scalar("", SqlType.Int, true, ours ? State.DatabasesNotOnline : 0);
                    break;
                case "count(*)":
                    var modes = rest.Contains("IN (1, 4)", StringComparison.OrdinalIgnoreCase) ? new byte[] { 1, 4 } : new byte[] { 1 };
                    var replicas = rest.Contains("is_local = 0", StringComparison.OrdinalIgnoreCase) ? State.OtherReplicaModes : State.OtherReplicaModes.Append(State.AvailabilityMode);
                    reply.Scalar("", SqlType.Int, true, ours ? replicas.Count(modes.Contains) : 0);
                    break;
                case var _ when Columns.TryGetValue(column, out var read):
                    reply.Scalar(column, read.type, ours, read.value(State));
                    break;
                default:
                    reply.Error(207, $"Invalid column name '{column}'.", State.ServerName);
                    break;
            }
        }

        // One result set of sp_server_diagnostics: a row for each component of the state.
        public void DiagnosticsResultSet(TdsTokens reply)
        {
            reply.Columns(("create_time", SqlType.DateTime), ("component_type", SqlType.NVarChar), ("component_name", SqlType.NVarChar),
                          ("state", SqlType.Int), ("state_desc", SqlType.NVarChar), ("data", SqlType.NVarChar));
            var now = DateTime.Now;
            lock (State)
            {
                var components = new (string type, string name, int state)[]
                {
                    ("instance", "system", State.SystemState),
                    ("instance", "resource", State.ResourceState),
                    ("instance", "query_processing", State.QueryProcessingState),
                    ("alwaysOn:AvailabilityGroup", State.AgName, State.AgState),
                };
                foreach (var (type, name, state) in components)
                {
                    var description = state switch { 1 => "clean", 2 => "warning", 3 => "error", _ => "unknown" };
                    // The data column holds a one-element XML with just the state, where SQL
                    // Server fills it with detailed diagnostic XML.
                    reply.Row(now, type, name, state, description, $"<{name} state=\"{description}\"/>");
                }
                reply.Done((ushort)(TdsTokens.DoneMore | TdsTokens.DoneCount), components.Length);
            }
        }
    }
}
