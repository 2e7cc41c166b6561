// Stand-in for SQL Server: `dotnet run --project stubs/SqlServerStandIn -- <state.json>` serves one node's SQL Server until Ctrl+C.
namespace SqlServerStandIn
{
    public static class StandInProgram
    {
        public static void Main(string[] args)
        {
            var state = StandInState.Load(args[0]);
            using var server = new StandInServer(state);
            server.Start();
            Console.WriteLine($"SQL Server stand-in '{state.ServerName}' for AG '{state.AgName}' listening on 127.0.0.1:{state.Port}");
            var stopped = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.Set(); };
            stopped.Wait();
        }
    }
}
