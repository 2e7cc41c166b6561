using System.Diagnostics;
using Xunit;
using static DorraTor.Tests.JobTests;

namespace DorraTor.Tests;

// The rules, branches and error paths that the jobs rest on.
public class RuleTests
{
    [Fact]
    public async Task PromoteRefusesWithoutAGoodClaimToBePrimary()
    {
        // The constructor already adds one mode 1, so OtherReplicaModes ends with three entries of
        // 1.
        using var node = new Node(s => s.OtherReplicaModes.AddRange(new byte[] { 1, 1 }));
        await node.Register();
        async Task<long> Promote(string numbers) => (await node.Act("promote", "NODE1", i => { i.PrimaryWriteLeaseDuration = 9; i.SequenceNumbers = numbers; })).OcfReturnCode;

        // Each case returns 1. The first has the node's own 40 below the others' 42, the second
        // names only two nodes, the third gives zeros everywhere, and the fourth gives the node
        // the highest number but after its AvailabilityMode is set to 0.
        Assert.Equal(1, await Promote(Numbers(("NODE1", 40), ("NODE2", 42), ("NODE3", 42))));
        Assert.Equal(1, await Promote(Numbers(("NODE1", 42), ("NODE2", 40))));
        Assert.Equal(1, await Promote(Numbers(("NODE1", 0), ("NODE2", 0), ("NODE3", 0))));
        node.State.AvailabilityMode = 0;
        Assert.Equal(1, await Promote(Numbers(("NODE1", 42), ("NODE2", 40), ("NODE3", 40))));
        // The role is still 2 and no FAILOVER line was printed, which shows that none of the four
        // refusals sent a failover to the server.
        Assert.Equal(2, node.State.Role);
        Assert.Equal(0, node.Printed("FAILOVER"));
    }

    [Fact]
    public async Task PromoteOfAnAsynchronousReplicaGoesAheadWithSkipPreCheck()
    {
        using var node = new Node(s => s.AvailabilityMode = 0, ("SkipPreCheck", "true"));
        await node.Register();
        var result = await node.Act("promote", "NODE1", i => { i.PrimaryWriteLeaseDuration = 9; i.SequenceNumbers = Numbers(("NODE1", 42)); });
        Assert.Equal(0, result.OcfReturnCode);
        Assert.Equal(1, node.State.Role);
    }

    [Fact]
    public async Task MonitorOfAPrimaryWithoutMasterAnswersItsLease()
    {
        using var node = new Node(s => s.Role = 1);
        await node.Register();
        // With an empty CurrentMaster and a lease of 10, the call returns 8. The expiry comes back
        // as yyyyMMddHHmmss text, compared against UtcNow, and falls 5 to 12 seconds ahead.
        var result = await node.Act("monitor", item: i => i.PrimaryWriteLeaseDuration = 10);
        Assert.Equal(8, result.OcfReturnCode);
        var expiry = DateTime.ParseExact(result.LeaseExpiry, "yyyyMMddHHmmss", null);
        Assert.InRange(expiry, DateTime.UtcNow.AddSeconds(5), DateTime.UtcNow.AddSeconds(12));
        // With a lease of 2, the same primary gets 1 instead of 8, and its role is unchanged.
        Assert.Equal(1, (await node.Act("monitor", item: i => i.PrimaryWriteLeaseDuration = 2)).OcfReturnCode);
        Assert.Equal(1, node.State.Role);
    }

    [Fact]
    public async Task MonitorOfAPrimaryGivesUpTheRoleWhenAnotherIsMaster()
    {
        using var node = new Node(s => s.Role = 1);
        await node.Register();
        Assert.Equal(0, (await node.Act("monitor", "NODE2")).OcfReturnCode);
        Assert.Equal(1, node.Printed("role 1 -> 0"));
    }

    [Fact]
    public async Task MonitorOfAPrimaryGoesOfflineWhenAConfigurationCommitHangs()
    {
        // A commit that started 10 seconds ago still answers 8 with score 20. Moved to 120 seconds
        // ago, it answers 9 and the role drops to 0.
        using var node = new Node(s => { s.Role = 1; s.ConfigurationCommitStartTime = DateTime.UtcNow.AddSeconds(-10); });
        await node.Register();
        var result = await node.Act("monitor", "NODE1");
        Assert.Equal((8, 20L), (result.OcfReturnCode, result.PromotionScore));
        node.State.ConfigurationCommitStartTime = DateTime.UtcNow.AddSeconds(-120);
        Assert.Equal(9, (await node.Act("monitor", "NODE1")).OcfReturnCode);
        Assert.Equal(0, node.State.Role);
    }

    [Fact]
    public async Task MonitorOfAPrimaryScores6WhenDatabasesAreNotOnlineUnderDbFailover()
    {
        // DbFailover together with two databases not online lowers the score to 6 while the code
        // stays 8.
        using var node = new Node(s => { s.Role = 1; s.DbFailover = true; s.DatabasesNotOnline = 2; });
        await node.Register();
        var result = await node.Act("monitor", "NODE1");
        Assert.Equal((8, 6L), (result.OcfReturnCode, result.PromotionScore));
    }

    [Fact]
    public async Task MonitorOfANonPrimaryNamedAsMasterFails()
    {
        using var node = new Node();
        await node.Register();
        // The default role 2 is not primary, so naming NODE1 as master returns 1.
        Assert.Equal(1, (await node.Act("monitor", "NODE1")).OcfReturnCode);
    }

    [Fact]
    public async Task MonitorMakesAResolvingReplicaSecondaryOnceRoleChangeWaitMinHasPassed()
    {
        // RoleChangeWaitMin of 3 leaves role 0 on the first monitor. After the 3.5-second delay,
        // the next monitor moves it to 2.
        using var node = new Node(s => s.Role = 0, ("RoleChangeWaitMin", "3"));
        await node.Register();
        Assert.Equal(0, (await node.Act("monitor", "NODE2")).OcfReturnCode);
        Assert.Equal(0, node.State.Role);
        await Task.Delay(3500);
        Assert.Equal(0, (await node.Act("monitor", "NODE2")).OcfReturnCode);
        Assert.Equal(2, node.State.Role);
    }

    [Fact]
    public async Task MonitorTakesASecondaryThatCannotFailOverOfflineAtMostSecondaryOfflineRetryMaxTimes()
    {
        using var node = new Node(s => s.Synchronized = false);
        await node.Register();
        // Role is reset to 2 before each call. All three calls answer 0 with score 0, but only two
        // "role 2 -> 0" lines appear, so the third call does not change the role.
        for (int i = 0; i < 3; i++)
        {
            node.State.Role = 2;
            var result = await node.Act("monitor", "NODE2");
            Assert.Equal((0, 0L), (result.OcfReturnCode, result.PromotionScore));
        }
        Assert.Equal(2, node.Printed("role 2 -> 0"));
    }

    [Fact]
    public async Task ServersBelowVersion15AreAskedTheLegacyQueriesWithoutTestFailover()
    {
        using var node = new Node(s => s.ProductMajorVersion = 14);
        await node.Register();
        var result = await node.Act("monitor", "NODE2");
        Assert.Equal((0, 10L), (result.OcfReturnCode, result.PromotionScore));
        Assert.Equal(42, (await node.Act("prestart")).SequenceNumber);
        Assert.Equal(0, node.Printed("TEST_FAILOVER"));
        Assert.Equal(0, node.Printed("dm_hadr_cached"));
    }

    [Fact]
    public async Task ActionsFailWhenTheServerRefusesOrCannotBeReached()
    {
        using var node = new Node(s => s.Role = 1);
        await node.Register();
        File.WriteAllLines(node.CredentialsFile, new[] { "dorrator", "wrong" });
        Assert.Equal(1, (await node.Act("start")).OcfReturnCode);
        Assert.Equal(1, node.Printed("Login failed for user 'dorrator'."));

        File.WriteAllLines(node.CredentialsFile, new[] { "dorrator", "Secret-1" });
        node.Sql.Dispose();
        Assert.Equal(1, (await node.Act("start")).OcfReturnCode);
        Assert.Equal(1, (await node.Act("demote")).OcfReturnCode);
        var waited = Stopwatch.StartNew();
        Assert.Equal(0, (await node.Act("demote", item: i => i.PrimaryWriteLeaseDuration = 3)).OcfReturnCode);
        Assert.True(waited.Elapsed >= TimeSpan.FromSeconds(2.9)); // the wait is cut to whole milliseconds
    }

    [Fact]
    public async Task AgNamesReachTheServerEscaped()
    {
        const string agName = "a]g'1";
        using var node = new Node(s => { s.AgName = agName; s.Role = 0; });
        await node.Register(agName);
        Assert.Equal(0, (await node.Act("start", "NODE2", agName: agName)).OcfReturnCode);
        Assert.Equal(2, node.State.Role);
    }
}
