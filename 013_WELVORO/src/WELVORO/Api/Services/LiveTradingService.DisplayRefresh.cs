/*
 * Feeds live spot quotes into a session's currency graph and schedules display refreshes per
 * broker connection. TryApplySpotEvent redirects to the execution owner, selects matching graph
 * sources and, under the engine gate and then each source's gate, passes seed ticks to the engine.
 * StartDisplayRefresh works under the connection's state lock: it reuses a running refresh, or
 * starts one stamped with the authority epoch and bound to the poll cancellation. IsReconcileDue
 * decides when a refresh is due, and IsConnectionCurrent checks a captured snapshot against the
 * connection's present state.
 */
using System.Buffers;
using System.Collections.Frozen;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using Google.Protobuf;
using Google.Protobuf.Collections;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.CTrader;
using WELVORO.Core.Models;
using WELVORO.Core.Services;
using WELVORO.Engine;
using WELVORO.Optimization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using WELVORO.Core.LiveBroker;
using WELVORO.Api.Services.Notifications;
using Messages = Localization.Messages;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    private static bool TryApplySpotEvent(
        LiveSessionEntry session,
        ILiveBrokerClient client,
        ProtoOASpotEvent spot,
        bool pumpStreamReader = true)
    {
        // Quotes go to the engine of the owning session, so a delegated session shares its owner's
        // graph.
        session = session.ExecutionOwner ?? session;
        var graph = session.CurrencyGraph;
        if (graph is null) return false;
        // Because && binds tighter than ||, a source with no broker connection matches every spot,
        // and the symbol check applies only to sources bound to this client.
        var links = graph.Sources
            .Where(item => item.BrokerClient is null || ReferenceEquals(item.BrokerClient, client) && item.SymbolId == spot.SymbolId)
            .ToArray();
        if (links.Length <= 0) return false;
        if (pumpStreamReader)
        {
            // The engine gate is always taken before any source gate, keeping one lock order for
            // every caller.
            lock (session.EngineGate)
            {
                foreach (var link in links)
                {
                    lock (link.Gate)
                    {
                        var quoteTime = GetSpotTimestamp(spot);
                        if (link.Buffering) continue;
                        // A quote stamped exactly at the start or recovery point is skipped as
                        // already covered.
                        if (graph.StartUtc is { } start && quoteTime <= start) continue;
                        if (link.RecoveredThroughUtc is { } recovered && quoteTime <= recovered) continue;
                        // Only strictly earlier quotes throw, so a repeated timestamp is accepted
                        // and reapplied.
                        if (link.LastAppliedAt is { } applied && quoteTime < applied) throw new InvalidDataException("Live source counter reversal was rejected.");
                        var quote = CreateSeedTick(link, spot);
                        if (quote is null) continue;
                        session.Engine.ObserveLiveCurrencyQuote(quote);
                        // The tick's own timestamp is recorded rather than the raw spot time.
                        link.LastAppliedAt = quote.Timestamp;
                    }
                }
            }
        }
        // A linked session fed the same symbol by this client, or by no client, makes this return
        // false.
        if (GetLinkedSessions(session).Any(item =>
                (item.MarketDataClient is null || ReferenceEquals(item.MarketDataClient, client)) &&
                item.BrokerSymbolId == spot.SymbolId)) return false;
        // Returns true only when no additional instrument is awaiting disposal.
        return !session.AdditionalInstruments.Any(item => item.DisposeRequested);
    }

    private bool IsReconcileDue(PositionKey connection, DateTime? signalledAt = null)
    {
        // Max over nullable values ignores nulls, so this yields null only when no session and no
        // signal supplies a time.
        var latest = GetActiveSessions()
            .Where(item => string.Equals(item.SharedBrokerKey, connection.Key, StringComparison.OrdinalIgnoreCase))
            .Select(item => (DateTime?)item.LastRefreshCompletedAtUtc).Append(signalledAt).Max();
        // Any missing reconcile stamp, a changed authority epoch, or a last request older than
        // VirtualOrderGrace forces a reconcile.
        if (connection.AuthorityInvalidated || connection.LastReconcile is null || connection.LastReconcileAuthorityEpoch != connection.AuthorityInvalidationEpoch || connection.LastReconcileStartedAtUtc is null || connection.LastReconcileRequestCompletedAtUtc is null || DateTime.UtcNow - connection.LastReconcileRequestCompletedAtUtc.Value > VirtualOrderGrace) return true;
        // If the reconcile started at 100 s and a session refresh finished at 105 s, this is true;
        // a null latest gives false.
        return latest > connection.LastReconcileStartedAtUtc;
    }

    private Task StartDisplayRefresh(PositionKey connection, bool onlyIfDue)
    {
        lock (connection.stateLock)
        {
            // Concurrent callers share the one unfinished refresh instead of starting another.
            if (connection.DisplayRefresh is { } current && current.Task is { IsCompleted: false } running)
            {
                return running;
            }
            if (isDisposed || connection.PollCts.IsCancellationRequested || IsConnectionRetired(connection)) return Task.CompletedTask;
            if (onlyIfDue && !IsReconcileDue(connection) && !NeedsDisplayRefresh(connection)) return Task.CompletedTask;
            // After a failed run, retries wait StaleThresholdGrace while a refresh is still
            // needed, which limits retry churn.
            if (connection.DisplayRefresh is { Failure: not null, CompletedAtUtc: { } failedAt } &&
                NeedsDisplayRefresh(connection) &&
                DateTime.UtcNow - failedAt < StaleThresholdGrace) return Task.CompletedTask;
            var cts = CancellationTokenSource.CreateLinkedTokenSource(connection.PollCts.Token);
            // The run is cancelled when polling stops or after DefaultStaleThreshold, whichever
            // comes first.
            cts.CancelAfter(DefaultStaleThreshold);
            var next = new RefreshRun(connection.AuthorityInvalidationEpoch, cts);
            connection.DisplayRefresh = next;
            // The run receives its own RefreshRun, so it can read the epoch and token it was
            // started with.
            next.Task = Task.Run(() => RunDisplayRefreshAsync(connection, next));
            return next.Task;
        }
    }

    private bool IsConnectionCurrent(LiveSessionEntry session, ConnectionSnapshot snapshot)
    {
        if (!IsAuthorityEpochCurrent(snapshot.Connection, snapshot.Epoch)) return false;
        if (!ReferenceEquals(session.BrokerClient, snapshot.Connection.BrokerClient)) return false;
        if (!string.Equals(session.SharedBrokerKey, snapshot.Connection.Key, StringComparison.OrdinalIgnoreCase)) return false;
        if (IsConnectionRetired(snapshot.Connection)) return false;
        lock (snapshot.Connection.stateLock)
        {
            // A reconcile started after the snapshot makes the snapshot stale.
            return snapshot.Connection.LastReconcileStartedAtUtc <= snapshot.StartedAtUtc;
        }
    }
}
