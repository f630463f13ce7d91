using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using WELVORO.Api.Serialization;
using Messages = Localization.Messages;
using WELVORO.Api.Models;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using Bar = WELVORO.Core.Models.Bar;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService
{
    // Types of the service's fields and signatures; those that nothing reads into stay empty.

    /// <summary>A book of live orders, positions or trades keyed by their broker id.</summary>
    internal sealed class PositionDictionary<T> : ConcurrentDictionary<long, T>
    {
    }

    // Bar request keys, gap fetches and pending broker closes.
    private readonly record struct BarRequestKey(
        ILiveBrokerClient Broker,
        long FromTime,
        ProtoOATrendbarPeriod Period,
        long StartTime,
        long EndTime,
        string SymbolName,
        string TimeframeName);

    /// <summary>Bar requests match on the same broker client (by reference) and the same window.</summary>
    private sealed class BarRequestKeyComparer : IEqualityComparer<BarRequestKey>
    {
        public static readonly BarRequestKeyComparer Instance = new();

        public bool Equals(BarRequestKey x, BarRequestKey y)
            => ReferenceEquals(x.Broker, y.Broker)
                && x.FromTime == y.FromTime
                && x.Period == y.Period
                && x.StartTime == y.StartTime
                && x.EndTime == y.EndTime
                && string.Equals(x.SymbolName, y.SymbolName, StringComparison.Ordinal)
                && string.Equals(x.TimeframeName, y.TimeframeName, StringComparison.Ordinal);

        public int GetHashCode(BarRequestKey key)
            => HashCode.Combine(
                System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(key.Broker),
                key.FromTime,
                key.Period,
                key.StartTime,
                key.EndTime,
                key.SymbolName,
                key.TimeframeName);
    }

    private sealed record GapFetchResult(
        string GapKey,
        DateTime GapStartUtc,
        DateTime GapEndUtc,
        DateTime LastTrendbarUtc,
        IReadOnlyList<TrendbarSnapshot> Trendbars,
        IReadOnlyList<TickSnapshot> Ticks,
        IReadOnlyList<Bar> ExactBars);

    /// <summary>A trendbar of a gap fetch (GapFetchResult); nothing reads into it.</summary>
    private sealed record TrendbarSnapshot;

    /// <summary>A tick of a gap fetch (GapFetchResult); nothing reads into it.</summary>
    private sealed record TickSnapshot;

    internal sealed record PendingBrokerClose(
        long TradeId,
        long? BrokerPositionId,
        TradeDirection Direction,
        decimal Quantity,
        DateTime EntryTimeUtc,
        DateTime ClosedAtUtc,
        bool IsManual)
    {
        public DateTime ObservedAtUtc => ClosedAtUtc;
        public bool ConfirmationESentToCore { get; set; }
        /// <summary>
        /// Record equality and with-copies include Version and LastUpdated.
        /// </summary>
        public int Version { get; set; }
        public DateTime LastUpdated { get; set; }
    }
    // A session's account key and its hash.
    private (string Key, bool IsLive, string BrokerId, string AccountId, long NumericAccountId, string AccountCode)? BuildAccountKey(LiveSessionEntry session)
    {
        // Any failure except OutOfMemoryException is logged and yields no key.
        try
        {
            var options = GetVenueOptions(session);
            var providerId = TradingVenueIds.Normalize(string.IsNullOrWhiteSpace(options.ProviderId) ? session.Request.BrokerId : options.ProviderId);
            var accountId = options.GetAccountIdentifier();
            if (string.IsNullOrWhiteSpace(accountId)) return null;
            var isLive = !IsDemoSession(session);
            return (LiveAccountKey.Build(providerId, !isLive, accountId), isLive, providerId, accountId, options.AccountId, options.AccountCode);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Logger.LogDebug(ex, Messages.ErrorText.dVG(), session.Id);
            return null;
        }
    }

    private static bool IsDemoSession(LiveSessionEntry session) => GetVenueOptions(session).IsDemo;

    private static string BuildCacheKey(LiveVenueConnectionOptions venueOptions)
    {
        string?[] parts =
        [
            venueOptions.ProviderId,
            venueOptions.AccountId.ToString(CultureInfo.InvariantCulture),
            venueOptions.AccountCode,
            venueOptions.IsDemo.ToString(),
            venueOptions.ProfileId,
            venueOptions.CredentialCacheAccountId?.ToString(CultureInfo.InvariantCulture),
            venueOptions.ClientId,
            venueOptions.BaseUrl,
            venueOptions.WebSocketUrl,
            venueOptions.MarketDataBaseUrl,
            venueOptions.MarketDataWebSocketUrl,
            venueOptions.MarketDataFeed,
            venueOptions.Username?.ToLowerInvariant(),
            venueOptions.SystemName,
            venueOptions.AllowInsecureTls.ToString(),
            venueOptions.EnableExtendedHours.ToString(),
            TradingVenueIds.IsAlpaca(venueOptions.ProviderId) || venueOptions.ProviderId == TradingVenueIds.TradeStation ? venueOptions.GetAccountIdentifier() : null,
            venueOptions.Simulation is null
                ? null
                : Convert.ToHexString(SHA256.HashData(WelvoroJsonSerializer.SerializeToUtf8Bytes(venueOptions.Simulation)))
        ];

        // BinaryWriter writes each string with a length prefix, so adjacent fields cannot run
        // together: "ab"+"c" and "a"+"bc" hash differently. A null part is written as "", so null
        // and empty give the same key.
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            foreach (var part in parts)
            {
                w.Write(part ?? "");
            }

            // The socket key is appended after every fixed part and only for IBKR over TWS, so
            // other connections keep the same byte layout.
            if (TradingVenueIds.IsInteractiveBrokers(venueOptions.ProviderId)
                && InteractiveBrokersConnectionTypes.IsTws(venueOptions.ConnectionType))
            {
                w.Write(LiveVenueCredentialIdentity.ResolveInteractiveBrokersSocketKey(venueOptions.TwsHost, venueOptions.TwsPort, venueOptions.TwsClientId));
            }
        }

        // Keeps the first 32 hex characters (128 bits) of the SHA-256, in lower case.
        return Convert.ToHexString(SHA256.HashData(ms.ToArray()))[..32].ToLowerInvariant();
    }

    /// <summary>A history fetch that fills a live session's gap, shared by its waiters.</summary>
    private sealed class SpotFetchEntry(DateTime startUtc, Lazy<Task<GapFill>> fetch)
    {
        public DateTime CreatedUtc { get; } = DateTime.UtcNow;
        public DateTime StartUtc { get; } = startUtc;
        public Lazy<Task<GapFill>> Fetch { get; } = fetch;
    }

    /// <summary>What a gap fetch brought: the bars and the end of the span they cover.</summary>
    private sealed record GapFill(IReadOnlyList<WELVORO.Core.Models.Bar> Bars, DateTime GapEndUtc);

    /// <summary>The audit record of a balance or swap execution.</summary>
    private sealed record PositionClosureRecord(string Key, string Kind, string PayloadHash, DateTime OccurredAtUtc);

    /// <summary>The venues of a stored connection: broker, data and history.</summary>
    private sealed record ProfileSettings(
        LiveVenueConnectionOptions BrokerVenueOptions,
        LiveVenueConnectionOptions DataFeedVenueOptions,
        LiveVenueConnectionOptions HistoricalDataVenueOptions);

    /// <summary>The delayed history window of a session's venue.</summary>
    private sealed record HistoryWindow(
        LiveVenueConnectionOptions VenueOptions,
        DateTime RequestStartUtc,
        DateTime WindowStartUtc,
        DateTime WindowEndUtc);

    /// <summary>A market closure between two observed opens.</summary>
    private sealed record SessionClosedGap(DateTime PreviousUtc, DateTime NextUtc, bool BothEndsObserved);

    /// <summary>The fills a reconciliation started from, by deal id.</summary>
    private sealed record ReconciliationSnapshot(IReadOnlyDictionary<long, string> BaselineFillFingerprints);

    /// <summary>The session's positions and orders at the broker, reconciled.</summary>
    private sealed record AccountPositionSnapshot(
        decimal PendingVolume,
        int PendingOrderCount,
        IReadOnlyList<ProtoOAOrder> OpenOrders,
        decimal SignedContracts,
        IReadOnlyList<ProtoOAPosition> AccountPositions,
        IReadOnlyList<ProtoOAOrder> Orders)
    {
        /// <summary>The account's net contracts; the positions here are the session's own.</summary>
        public decimal AccountSignedContracts => SignedContracts;
    }

    /// <summary>The stop and target an entry carries, in the contract's prices.</summary>
    private sealed class EntryProtectionResult
    {
        public LiveBrokerPriceContract? Contract { get; init; }
        public decimal? StopLoss { get; set; }
        public decimal? TakeProfit { get; set; }
    }

    /// <summary>The session's chart and its settings.</summary>
    internal sealed record ChartContext(PriceChartSettings ChartSettings);

    /// <summary>What happened to an execution that came while the session was starting.</summary>
    private enum StartupExecutionBufferResult
    {
        NotBuffering,
        Buffered,
        Overflow,
    }

    /// <summary>A client's session in the entry's broker registry; nothing reads into it.</summary>
    private sealed class ClientSession
    {
    }

    /// <summary>A broker account's session in the entry; nothing reads into it.</summary>
    private sealed class BrokerSession
    {
    }

    /// <summary>An order waiting for its target; nothing reads into it.</summary>
    private sealed class PendingOrder
    {
    }

    /// <summary>A protection update the broker refused; only its key is read.</summary>
    private sealed class ProtectionUpdateFailure
    {
    }

    /// <summary>An account entry waiting for its fill; nothing reads into it.</summary>
    private sealed class PendingAccountEntry
    {
    }

    /// <summary>
    /// A market-data stream that a session holds open for a symbol on a connection (Sessions);
    /// touching it keeps it alive for another lease.
    /// </summary>
    private sealed class ConnectionSession(string connectionKey, long symbolId, TimeSpan lease)
    {
        public string ConnectionKey { get; } = connectionKey;
        public long SymbolId { get; } = symbolId;
        public bool Active { get; set; } = true;
        public DateTime ExpiresAtUtc { get; private set; } = DateTime.UtcNow + lease;

        public void Touch() => ExpiresAtUtc = DateTime.UtcNow + lease;
    }

    /// <summary>Cached bars per request (trendbar and bar caches); nothing reads into it.</summary>
    private sealed class BarCache<T>
    {
    }

    /// <summary>
    /// The buffer and signal of the execution waiter: its lock, the events not yet taken
    /// and the signal a waiter awaits. Disposing drops the buffer and wakes the waiters.
    /// </summary>
    private sealed partial class EventWaiter
    {
        private readonly object gate = new();
        private readonly List<ProtoOAExecutionEvent> events = new();
        private TaskCompletionSource<object> signal = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public void Dispose()
        {
            lock (gate)
            {
                events.Clear();
                signal.TrySetResult(new object());
            }
        }
    }

    /// <summary>Whether this build carries the maintainers' venues (availableInBuild).</summary>
    private static class MaintainerVenues
    {
        public const bool AvailableInThisBuild = false;
    }
}
