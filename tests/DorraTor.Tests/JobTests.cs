using System.Net;
using System.Net.Http.Json;
using DorraTorApi.Models;
using Xunit;

namespace DorraTor.Tests;

// One test a job, through the HTTP API against the SQL Server stand-in.
public class JobTests
{
    /// <summary>
    /// Builds one line per replica and joins them with newlines; Numbers(("NODE1", 42), ("NODE2",
    /// 40)) gives two lines, the first with host NODE1 and value 42.
    /// </summary>
    internal static string Numbers(params (string host, long value)[] replicas) =>
        string.Join("\n", replicas.Select(r => $"name=\"ag1\" host=\"{r.host}\" value=\"{r.value}\""));

    [Fact]
    public async Task RegistryAddsListsDeletesAndStopsEveryAg()
    {
        using var node = new Node(s => s.Role = 1);
        Assert.Equal(HttpStatusCode.Created, (await node.Register()).StatusCode);
        // The second Register of ag1 answers 409 because the service's Add returns false for a
        // name already held.
        Assert.Equal(HttpStatusCode.Conflict, (await node.Register()).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await node.Http.PostAsJsonAsync("api/DorraTor", new { action = "start" })).StatusCode);
        Assert.Equal(HttpStatusCode.Created, (await node.Register("ag2")).StatusCode);
        var all = await node.Http.GetFromJsonAsync<DorraTorItem[]>("api/DorraTor");
        Assert.Equal(new[] { "ag1", "ag2" }, all!.Select(i => i.AgName).Order());
        Assert.Equal("ag2", (await node.Http.GetFromJsonAsync<DorraTorItem>("api/DorraTor/ag2"))!.AgName);
        Assert.Equal(HttpStatusCode.NotFound, (await node.Http.GetAsync("api/DorraTor/nope")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await node.Http.DeleteAsync("api/DorraTor/ag2")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await node.Http.DeleteAsync("api/DorraTor/ag2")).StatusCode);

        // Deleting a started AG takes its replica offline, so the role falls from 1 to 0 and is
        // set back to 1 before ag1 is registered and started again.
        Assert.Equal(8, (await node.Act("start")).OcfReturnCode);
        Assert.Equal(HttpStatusCode.NoContent, (await node.Http.DeleteAsync("api/DorraTor/ag1")).StatusCode);
        Assert.Equal(0, node.State.Role);
        node.State.Role = 1;
        await node.Register();
        Assert.Equal(8, (await node.Act("start")).OcfReturnCode);
        Assert.Equal(HttpStatusCode.NoContent, (await node.Http.DeleteAsync("api/DorraTor")).StatusCode);
        Assert.Equal(0, node.State.Role);
        Assert.Empty((await node.Http.GetFromJsonAsync<DorraTorItem[]>("api/DorraTor"))!);
    }

    [Fact]
    public async Task ActionsAnswer404ForAnUnknownAgAnd400ForAnUnknownAction()
    {
        using var node = new Node();
        await node.Register();
        // An AG that is not registered makes the action return null, which the controller turns
        // into 404; an unknown action is refused with 400 before the service runs.
        var unknownAg = await node.Http.PutAsJsonAsync("api/DorraTor", new DorraTorItem { AgName = "nope", Action = "monitor" });
        Assert.Equal(HttpStatusCode.NotFound, unknownAg.StatusCode);
        var unknownAction = await node.Http.PutAsJsonAsync("api/DorraTor", new DorraTorItem { AgName = "ag1", Action = "bogus" });
        Assert.Equal(HttpStatusCode.BadRequest, unknownAction.StatusCode);
        Assert.Equal(0, (await node.Act("PreStart")).OcfReturnCode);
    }

    [Fact]
    public async Task StartReportsAPrimaryAndMakesAResolvingReplicaSecondary()
    {
        using var node = new Node(s => s.Role = 1);
        await node.Register();
        Assert.Equal(8, (await node.Act("start")).OcfReturnCode);

        node.State.Role = 0;
        var result = await node.Act("start", "NODE2");
        Assert.Equal(2, node.State.Role);
        Assert.Equal(0, result.OcfReturnCode);
        Assert.Equal(42, result.SequenceNumber);

        (node.State.Role, node.State.AlterPermission) = (0, false);
        // Without ALTER permission the role change fails with error 15151, so start answers 1 and
        // the role stays 0.
        Assert.Equal(1, (await node.Act("start", "NODE2")).OcfReturnCode);
    }

    [Fact]
    public async Task StopTakesAPrimaryOfflineAndEndsItsDiagnoseLoop()
    {
        using var node = new Node(s => s.Role = 1);
        await node.Register();
        await node.Act("start");
        Assert.Equal(0, (await node.Act("stop")).OcfReturnCode);
        Assert.Equal(0, node.State.Role);

        // Started again before the stopped loop reads its next result set: that loop still ends, with an attention.
        await node.Act("start");
        // Exactly one attention is expected: the stopped loop sends it, and the loop of the second
        // start sends none.
        for (int i = 0; i < 40 && node.Printed("attention") == 0; i++)
        {
            await Task.Delay(250);
        }
        Assert.Equal(1, node.Printed("attention"));
    }

    [Fact]
    public async Task PromoteMakesASynchronizedSecondaryPrimaryWithItsLease()
    {
        using var node = new Node();
        await node.Register();
        var result = await node.Act("promote", "NODE1", i => { i.PrimaryWriteLeaseDuration = 9; i.SequenceNumbers = Numbers(("NODE1", 42), ("NODE2", 40)); });
        Assert.Equal(0, result.OcfReturnCode);
        Assert.Equal(1, node.State.Role);
        Assert.Equal(9, node.State.WriteLeaseValidity);
        Assert.Equal(0, node.State.RequiredSynchronizedSecondariesToCommit);
    }

    [Fact]
    public async Task DemoteTakesAPrimaryOffline()
    {
        using var node = new Node(s => s.Role = 1);
        await node.Register();
        Assert.Equal(0, (await node.Act("demote")).OcfReturnCode);
        Assert.Equal(0, node.State.Role);
    }

    [Fact]
    public async Task MonitorOfASynchronizedSecondaryTestsFailoverAndScores10()
    {
        using var node = new Node();
        await node.Register();
        var result = await node.Act("monitor", "NODE2");
        Assert.Equal(1, node.Printed("TEST_FAILOVER"));
        Assert.Equal(0, result.OcfReturnCode);
        Assert.Equal(10, result.PromotionScore);
    }

    // The count is computed from the synchronous replicas when the item asks -1, else set as given.
    [Fact]
    public async Task PreStartPostStopAndPostPromoteSetRequiredSynchronizedSecondariesOnAPrimary()
    {
        using var node = new Node(s => s.Role = 1);
        await node.Register();
        var result = await node.Act("prestart");
        Assert.Equal((0, 42L), (result.OcfReturnCode, result.SequenceNumber));
        Assert.Equal(0, node.State.RequiredSynchronizedSecondariesToCommit);

        // Mode 1 is synchronous commit, so one such other replica raises the computed count from 0
        // to 1.
        node.State.OtherReplicaModes.Add(1);
        Assert.Equal(0, (await node.Act("poststop")).OcfReturnCode);
        Assert.Equal(1, node.State.RequiredSynchronizedSecondariesToCommit);

        Assert.Equal(0, (await node.Act("postpromote", item: i => i.RequiredSynchronizedSecondariesToCommit = 2)).OcfReturnCode);
        Assert.Equal(2, node.State.RequiredSynchronizedSecondariesToCommit);
    }

    [Fact]
    public async Task PrePromoteAnswersTheSequenceNumberOfASynchronousReplicaOnly()
    {
        using var node = new Node();
        await node.Register();
        Assert.Equal(42, (await node.Act("prepromote")).SequenceNumber);
        // Mode 0 is asynchronous commit, so prepromote succeeds but reports sequence number 0.
        node.State.AvailabilityMode = 0;
        var result = await node.Act("prepromote");
        Assert.Equal((0, 0L), (result.OcfReturnCode, result.SequenceNumber));
    }

    [Fact]
    public async Task PostPromoteTakesASecondaryOffline()
    {
        using var node = new Node();
        await node.Register();
        Assert.Equal(0, (await node.Act("postpromote")).OcfReturnCode);
        Assert.Equal(0, node.State.Role);
    }

    [Fact]
    public async Task PreDemoteAnswersWhetherTestFailoverSucceeds()
    {
        using var node = new Node();
        await node.Register();
        Assert.Equal(0, (await node.Act("predemote")).OcfReturnCode);
        // An unsynchronized secondary makes TEST_FAILOVER fail with error 41142, so predemote
        // answers 1.
        node.State.Synchronized = false;
        Assert.Equal(1, (await node.Act("predemote")).OcfReturnCode);
    }

    [Fact]
    public async Task MonitorOfAPrimaryAnswers9OnceDiagnoseReadsASystemError()
    {
        // SystemState 3 marks the system component as error in each diagnostics result set;
        // monitor is polled because the error reaches it only after the background diagnose loop
        // has read one.
        using var node = new Node(s => { s.Role = 1; s.SystemState = 3; });
        await node.Register();
        Assert.Equal(8, (await node.Act("start", "NODE1")).OcfReturnCode);
        long code = 0;
        for (int i = 0; i < 40 && code != 9; i++)
        {
            await Task.Delay(250);
            code = (await node.Act("monitor", "NODE1")).OcfReturnCode;
        }
        Assert.Equal(9, code);
    }

    [Fact]
    public async Task LeaseOfAPrimaryIsRenewedInTheBackground()
    {
        using var node = new Node(s => s.Role = 1);
        await node.Register();
        // With a lease of 3, at least two more WRITE_LEASE_VALIDITY = 3 lines must appear within
        // 3.5 seconds, although no further API call is made.
        await node.Act("start", item: i => i.PrimaryWriteLeaseDuration = 3);
        var result = await node.Act("monitor", item: i => i.PrimaryWriteLeaseDuration = 3);
        Assert.Equal(8, result.OcfReturnCode);
        int renewed = node.Printed("WRITE_LEASE_VALIDITY = 3");
        await Task.Delay(3500);
        Assert.True(node.Printed("WRITE_LEASE_VALIDITY = 3") >= renewed + 2);
    }
}
