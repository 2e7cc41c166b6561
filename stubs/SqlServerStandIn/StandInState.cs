// Stand-in for SQL Server: the state of the one node it plays, with one local replica of one AG.
using System.Text.Json;

namespace SqlServerStandIn
{
    public class StandInState
    {
        public int Port { get; set; } = 14330;
        // Two lines, login then password: the only login accepted.
        public string CredentialsFile { get; set; } = "credentials.txt";
        public string ServerName { get; set; } = "NODE1";
        public int ProductMajorVersion { get; set; } = 16;
        public string AgName { get; set; } = "ag1";
        // 0 resolving, 1 primary, 2 secondary.
        public byte Role { get; set; }
        // 0 asynchronous commit, 1 synchronous commit, 4 configuration only.
        public byte AvailabilityMode { get; set; } = 1;
        public bool Synchronized { get; set; } = true;
        public long SequenceNumber { get; set; }
        public List<byte> OtherReplicaModes { get; set; } = new();
        public bool DbFailover { get; set; }
        // Whether the login may ALTER the AG; without it every ALTER AVAILABILITY GROUP fails with 15151.
        public bool AlterPermission { get; set; } = true;
        public int HealthCheckTimeout { get; set; } = 30000;
        public int FailureConditionLevel { get; set; } = 3;
        public int DatabasesNotOnline { get; set; }
        public DateTime? ConfigurationCommitStartTime { get; set; }
        public long? WriteLeaseValidity { get; set; }
        public int? RequiredSynchronizedSecondariesToCommit { get; set; }
        // Component states that sp_server_diagnostics reports: 1 clean, 2 warning, 3 error.
        public int SystemState { get; set; } = 1;
        public int ResourceState { get; set; } = 1;
        public int QueryProcessingState { get; set; } = 1;
        public int AgState { get; set; } = 1;

        public static StandInState Load(string path)
        {
            var state = JsonSerializer.Deserialize<StandInState>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
            state.CredentialsFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, state.CredentialsFile);
            return state;
        }
    }
}
