using System.Net.Http.Json;
using DorraTorApi.Models;
using Microsoft.AspNetCore.Mvc.Testing;
using SqlServerStandIn;

namespace DorraTor.Tests;

// One node: the SQL Server stand-in on a free loopback port, and the service as its Program joins it, pointed at the stand-in.
sealed class Node : IDisposable
{
    public readonly StandInServer Sql;
    public readonly HttpClient Http;
    public readonly string CredentialsFile = Path.GetTempFileName();
    readonly WebApplicationFactory<Program> app;

    public StandInState State => Sql.State;

    // The stand-in starts as NODE1, a synchronized synchronous secondary of ag1 beside one other synchronous replica.
    public Node(Action<StandInState>? state = null, params (string key, string value)[] settings)
    {
        File.WriteAllLines(CredentialsFile, new[] { "dorrator", "Secret-1" });
        // Port 0 is read back only after Start, so the defaults below carry whatever port Start
        // left in the state object.
        var standIn = new StandInState { Port = 0, CredentialsFile = CredentialsFile, Role = 2, SequenceNumber = 42, OtherReplicaModes = { 1 }, HealthCheckTimeout = 5000 };
        // The callback runs before Start, so a test's changes, such as Role = 1, are in place when
        // the service first connects.
        state?.Invoke(standIn);
        Sql = new StandInServer(standIn);
        Sql.Start();
        var defaults = new[] { ("Hostname", "127.0.0.1"), ("SqlPort", $"{standIn.Port}"), ("CredentialsFile", CredentialsFile), ("ConnectionTimeout", "2"), ("ServerDiagnoseInterval", "1"), ("RoleChangeWaitMin", "0") };
        app = new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
        {
            builder.UseSetting("Logging:LogLevel:Default", "Warning");
            // Caller settings come after the defaults, so a later UseSetting for the same key
            // replaces the earlier one. For example, ("RoleChangeWaitMin", "3") replaces the
            // default "0".
            foreach (var (key, value) in defaults.Concat(settings))
            {
                builder.UseSetting("DorraTor:" + key, value);
            }
        });
        Http = app.CreateClient();
    }

    public Task<HttpResponseMessage> Register(string agName = "ag1") => Http.PostAsJsonAsync("api/DorraTor", new DorraTorItem { AgName = agName });

    /// <summary>
    /// The item callback runs after the three fixed fields are set, so it can add lease or sequence
    /// fields or overwrite those fields. A non-success status throws before the body is read.
    /// </summary>
    public async Task<DorraTorReturn> Act(string action, string currentMaster = "", Action<DorraTorItem>? item = null, string agName = "ag1")
    {
        var request = new DorraTorItem { AgName = agName, Action = action, CurrentMaster = currentMaster };
        item?.Invoke(request);
        var response = await Http.PutAsJsonAsync("api/DorraTor", request);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<DorraTorReturn>())!;
    }

    // How many lines the stand-in printed that hold text.
    public int Printed(string text) => Sql.Lines.Count(line => line.Contains(text));

    public void Dispose()
    {
        // The registration is deleted while the host is still alive, because the DELETE needs the
        // running app. The call blocks because Dispose is synchronous.
        Http.DeleteAsync("api/DorraTor").Wait();
        app.Dispose();
        Sql.Dispose();
        File.Delete(CredentialsFile);
    }
}
