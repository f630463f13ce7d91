/*
 * Checks that FleetSnapshotBuilder orders accounts by scope id, keeps the fleet and per-account
 * revisions unchanged when the same accounts arrive in another order, and raises only the revision
 * of an account whose reported sessions change, with the stream id staying fixed throughout.
 */
using App.Conversion;
using WELVORO.Api.Models;
using Xunit;

namespace WELVORO.Tests.ApiFragments;

public class FleetSnapshotTests
{
    [Fact]
    public void FleetAndAccountRevisionsAdvanceOnlyWhenAnAccountChanges()
    {
        // What the fleet positions stream rests on: a client refetches only when a revision moves.
        var builder = new FleetSnapshotBuilder();
        BrokerPositionAccountDto Account(string scope, params string[] sessions) => new() { ScopeId = scope, ReportedBySessionIds = [.. sessions] };
        var at = new DateTime(2026, 1, 5, 0, 0, 0, DateTimeKind.Utc);

        var first = builder.BuildSnapshot([Account("b"), Account("a")], at);
        var same = builder.BuildSnapshot([Account("a"), Account("b")], at);
        var changed = builder.BuildSnapshot([Account("a", "s1"), Account("b")], at);

        Assert.Equal(new[] { "a", "b" }, first.Accounts.Select(a => a.ScopeId));
        Assert.Equal(1, first.Revision);
        Assert.Equal(1, same.Revision);
        // Assert.Same shows an unchanged account is kept as the same object, not rebuilt as an
        // equal copy.
        Assert.Same(first.Accounts[0], same.Accounts[0]);
        // Adding session s1 to account a moves its revision from 1 to 2, while b stays at 1.
        Assert.Equal(new long[] { 2, 1 }, changed.Accounts.Select(a => a.Revision));
        Assert.Equal(first.StreamId, changed.StreamId);
    }
}
