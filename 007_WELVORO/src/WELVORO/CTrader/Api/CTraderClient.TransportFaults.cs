/*
 * Merges spot price events into a per-symbol quote cache, reacts to lost transports, restarts spot
 * subscriptions and tears the client down. Spot events are merged under quotesLock and only while
 * their epoch matches nextClientMessageId; Dispose increments that counter, so events carrying an
 * older epoch are rejected afterwards. A transport is released by a compare-exchange on
 * activeConnection, so only one caller disposes it, and loss is reported through connectionGate at
 * most once in a row for the same transport. Resubscription copies the active subscription ids
 * under subscriptionLock and starts a background run only when an interlocked flag moves from 0 to
 * 1.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using WELVORO.Core.Concurrency;
using WELVORO.Core.LiveBroker;
using WELVORO.CTrader.Configuration;
using App.Trading;
using Localization;
using Microsoft.Extensions.Logging;

namespace WELVORO.CTrader.Api;

public sealed partial class CTraderClient : IDisposable
{
    /// <summary>
    /// All shared locks and maps compare keys ignoring case, so keys that differ only in letter
    /// case share one entry.
    /// </summary>
    static CTraderClient()
    {
        ConnectionLocks = new KeyedAsyncLock(StringComparer.OrdinalIgnoreCase);
        SymbolLocks = new KeyedAsyncLock(StringComparer.OrdinalIgnoreCase);
        RefreshLocks = new KeyedAsyncLock(StringComparer.OrdinalIgnoreCase);
        RefreshTimestamps = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        LastSubscribeTimes = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        KeyedSemaphores = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);
        CacheLifetime = CooldownStore.SendInterval;
        MinRetryDelay = TimeSpan.FromMilliseconds(50);
        CredentialMaxAge = TimeSpan.FromHours(24);
        PollInterval = TimeSpan.FromMilliseconds(250);
        TickInterval = TimeSpan.FromSeconds(1);
    }

    private bool TryApplySpotEvent(ProtoOASpotEvent ev, long epoch, out ProtoOASpotEvent? merged)
    {
        merged = null;
        // An event with neither side set is rejected before the lock is taken.
        if (!ev.HasBid && !ev.HasAsk) return false;
        lock (quotesLock)
        {
            // An event whose epoch differs from the current counter is dropped, so events from
            // before a Dispose cannot refill the cache.
            if (epoch != Volatile.Read(ref nextClientMessageId)) return false;
            // A symbol with no entry yet gets the default quote, with both flags false.
            latestQuotes.TryGetValue(ev.SymbolId, out var nextQuote);
            bool changed = false;
            // Zero prices are skipped, so a side keeps its last known value. Example: cached Bid
            // 100 with no Ask, then an event with Ask 105, gives Bid 100 and Ask 105, and a merged
            // event is produced.
            if (ev.HasBid && ev.Bid > 0) { nextQuote = nextQuote with { Bid = ev.Bid, HasBid = true }; changed = true; }
            if (ev.HasAsk && ev.Ask > 0) { nextQuote = nextQuote with { Ask = ev.Ask, HasAsk = true }; changed = true; }
            // The entry is written even when nothing changed, which records a default quote for a
            // symbol seen for the first time.
            latestQuotes[ev.SymbolId] = nextQuote;
            if (!changed) return false;
            // A merged event needs both sides present and not crossed; Bid 110 with Ask 105 is
            // stored but not emitted.
            if (!nextQuote.HasBid || !nextQuote.HasAsk || nextQuote.Bid > nextQuote.Ask) return false;
            merged = new ProtoOASpotEvent(ev){ Bid = nextQuote.Bid, Ask = nextQuote.Ask };
            return true;
        }
    }

    private readonly record struct PriceQuote(ulong Bid, ulong Ask, bool HasBid, bool HasAsk);

    private sealed class AccountSession
    {
        public int Version { get; set; }
        public long AccountId { get; set; }
        public bool IsDemo { get; set; }
        public string? CredentialProfileId { get; set; }
        public string? Host { get; set; }
        public int? Port { get; set; }
        public DateTime RefreshedAtUtc { get; set; }
        public Dictionary<string, long> Symbols { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    private void ScheduleResubscribe()
    {
        SpotSubscription subscription = new SpotSubscription { Owner = this };
        // On closing, the subscription built above is simply discarded.
        if (isClosing) return;

        lock (subscriptionLock)
        {
            if (activeSubscriptions.Count == 0) return;
            // The ids are copied while the lock is held, so later changes to activeSubscriptions
            // do not affect this run.
            subscription.SubscriptionIds = activeSubscriptions.ToArray();
            subscription.ReplaceExisting = hasPendingChanges;
        }

        // Only the caller that moves failedConnectAttempts from 0 to 1 starts a run; while it is
        // nonzero, every other caller returns here.
        if (Interlocked.CompareExchange(ref failedConnectAttempts, 1, 0) != 0) return;
        subscription.ExpectedSubscriptionId = Interlocked.Read(ref hubGeneration);
        Interlocked.Exchange(ref lastRequestTicks, subscription.ExpectedSubscriptionId);
        Task started = Task.Run(subscription.RunSpotSubscriptionAsync);
        Volatile.Write(ref runningTask, started);
    }

    private bool TryReleaseTransport(ICTraderConnection? transport)
    {
        if (transport is null) return false;
        // Only the caller that swaps this exact transport out of activeConnection goes on; a
        // transport that is stale or already released returns false.
        if (Interlocked.CompareExchange(ref activeConnection, null, transport) != transport) return false;

        transport.Dispose();
        // Loss is reported only when the released transport is also the active hub.
        if (Volatile.Read(ref activeHub) == transport)
            RaiseTransportLost(transport, StringTable.LoadString412(), null);
        applicationAuthenticated = false;
        connected = false;
        return true;
    }

    private static bool IsTransportFailure(Exception ex)
        => ex is CTraderTransportDisconnectedException
            || ex is IOException
            || ex is SocketException
            || ex is ObjectDisposedException;

    private void HandleTransportFault(ICTraderConnection transport, Exception? error)
    {
        if (isClosing || Volatile.Read(ref activeHub) != transport) return;
        RaiseTransportLost(transport, error?.Message ?? StringTable.LoadString413(), error);
    }

    private void RaiseTransportLost(object transport, string reason, Exception? error)
    {
        if (isClosing) return;
        // A second report for the transport already stored in connectionGate is suppressed, while
        // a different transport reports again.
        if (Interlocked.Exchange(ref connectionGate, transport) == transport) return;

        logger?.LogWarning(error, StringTable.LoadString414(), configuration.AccountId, reason);
        // Handler exceptions are logged and swallowed, so a failing subscriber does not break the
        // fault path.
        try
        {
            transportLostHandler?.Invoke(this, new LiveBrokerTransportLost(reason, DateTime.UtcNow));
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, StringTable.LoadString415(), configuration.AccountId);
        }
    }

    private string ResolveHost()
    {
        // A configured host is trimmed and used; otherwise a demo or live default comes from the
        // string table.
        if (!string.IsNullOrWhiteSpace(configuration.Host)) return configuration.Host.Trim();
        return configuration.IsDemo ? StringTable.LoadString417() : StringTable.LoadString416();
    }

    private int ResolvePort()
    {
        // A missing, zero or negative port falls back to 5035.
        if (configuration.Port > 0) return configuration.Port.Value;
        return 5035;
    }

    public void Dispose()
    {
        // Only the first call does the teardown; repeated calls return at once.
        if (Interlocked.Exchange(ref disposeFlag, 1) != 0) return;
        isClosing = true;
        lifetimeSource.Cancel();

        disposeGate.Wait();
        try
        {
            heartbeatTimer?.Dispose();
            executionSubscription?.Dispose();
            executionSubscriptionHandle?.Dispose();
            messageSubscription?.Dispose();
            lock (quotesLock)
            {
                latestQuotes.Clear();
                // Incrementing the counter makes every spot event tagged with the previous epoch
                // fail the check in TryApplySpotEvent.
                nextClientMessageId++;
            }
            activeConnection?.Dispose();
            activeConnection = null;
            applicationAuthenticated = false;
            connected = false;
        }
        finally
        {
            disposeGate.Release();
        }
    }
}
