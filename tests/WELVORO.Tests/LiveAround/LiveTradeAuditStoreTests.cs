/*
 * Drives the LiveTradeAuditStore that the started API host registers, with each test starting its
 * own host. Authoritative session projections are prepared, listed as pending, and completed by
 * operation id and execution hash. An operation id reused with other arguments or a mismatched
 * hash is refused without disturbing the first binding. The remaining tests cover writes with null
 * instrument fields and the empty or null answers of a fresh store's recovery queries.
 */
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Services;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.LiveAround;

public sealed class LiveTradeAuditStoreTests
{
    /// <summary>
    /// Every prepare call passes these same bytes, so identical calls can be compared by their
    /// ExecutionSha256.
    /// </summary>
    private static readonly byte[] Execution = [8, 1, 16, 2, 24, 3];

    /// <summary>
    /// A session's authoritative execution, prepared through the store the API's start registers,
    /// is pending in SQLite until it is marked completed; preparing it again is idempotent.
    /// </summary>
    [Fact]
    public async Task Prepared_projection_round_trips_until_completed()
    {
        await using var api = await ApiHost.StartAsync();
        var store = api.App.Services.GetRequiredService<LiveTradeAuditStore>();

        var prepared = store.PrepareAuthoritativeSessionProjection("op-1", "ctrader", "live", "42", "session-a", "run-a", Execution);
        // Same operation id and arguments as the call before. The hash must match and no second
        // row may appear, which the Single on the next line checks.
        var again = store.PrepareAuthoritativeSessionProjection("op-1", "ctrader", "live", "42", "session-a", "run-a", Execution);
        var pending = Assert.Single(store.GetPendingAuthoritativeSessionProjections("ctrader", "live", "42"));

        Assert.Equal(prepared.ExecutionSha256, again.ExecutionSha256);
        // Pending projections are filtered by venue, environment and account, so "demo" finds
        // nothing for a row prepared under "live".
        Assert.Empty(store.GetPendingAuthoritativeSessionProjections("ctrader", "demo", "42"));

        // Completion takes the operation id with the hash that prepare returned; afterwards the
        // projection is no longer listed as pending.
        store.MarkAuthoritativeSessionProjectionCompleted("op-1", prepared.ExecutionSha256);
        Assert.Empty(store.GetPendingAuthoritativeSessionProjections("ctrader", "live", "42"));
    }

    [Fact]
    public async Task An_operation_id_bound_to_another_execution_is_refused()
    {
        await using var api = await ApiHost.StartAsync();
        var store = api.App.Services.GetRequiredService<LiveTradeAuditStore>();
        var prepared = store.PrepareAuthoritativeSessionProjection("op-2", "ctrader", "live", "42", "session-a", "run-a", Execution);

        // Only the session id differs from the first prepare of op-2, and that difference alone
        // must be refused.
        Assert.Throws<InvalidDataException>(() =>
            store.PrepareAuthoritativeSessionProjection("op-2", "ctrader", "live", "42", "session-b", "run-a", Execution));
        // Completing op-2 with a hash other than the prepared one is refused as well.
        Assert.Throws<InvalidDataException>(() =>
            store.MarkAuthoritativeSessionProjectionCompleted("op-2", new byte[32]));
        // After both refusals the original binding is intact: re-preparing with the first
        // arguments still gives the first hash.
        Assert.Equal(prepared.ExecutionSha256, store.PrepareAuthoritativeSessionProjection("op-2", "ctrader", "live", "42", "session-a", "run-a", Execution).ExecutionSha256);
    }

    /// <summary>A broker position or a trade event without an instrument is still recorded, as SQL NULL.</summary>
    [Fact]
    public async Task Writes_without_an_instrument_are_recorded()
    {
        await using var api = await ApiHost.StartAsync();
        var store = api.App.Services.GetRequiredService<LiveTradeAuditStore>();

        // No assertion follows: the test holds as long as the upsert, delete and trade-event log
        // calls with null arguments do not throw.
        store.UpsertBrokerPositionRecovery("run-a", "session-a", 7, null, "Buy", null);
        store.DeleteBrokerPositionRecovery("run-a", 7);
        store.LogTradeEvent("run-a", "session-a", "portfolio-a", "Opened", DateTime.UtcNow, null, "Buy", 1, null, null, null, null, null,
            null, null, null, null, null, null, null, null, null, null);
    }

    /// <summary>A fresh store holds no run to recover, no persisted session request and no trade events of a run.</summary>
    [Fact]
    public async Task Fresh_store_has_nothing_to_recover()
    {
        await using var api = await ApiHost.StartAsync();
        var store = api.App.Services.GetRequiredService<LiveTradeAuditStore>();

        // List queries return empty and single lookups return null for run and instance ids that
        // were never written.
        Assert.Empty(store.GetStartupRecoveryRuns());
        Assert.Empty(store.GetPotentiallyActiveRunStatuses());
        Assert.Null(store.GetPersistedSessionRequestForRecovery("run-a"));
        Assert.Null(store.GetLatestLocalSessionRequest("instance-a"));
        Assert.Empty(store.GetTradeEventsForRecoveryChain("run-a"));
    }
}
