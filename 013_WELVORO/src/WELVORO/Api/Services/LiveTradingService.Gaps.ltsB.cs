using System.Collections.Concurrent;
using System.Globalization;
using WELVORO.Api.Models;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using Messages = Localization.Messages;

namespace WELVORO.Api.Services;

/// <summary>
/// Members that pieces .11 to .32 call and that no file declares, written from their callers.
/// </summary>
public sealed partial class LiveTradingService
{
    // Piece .32: history coverage of the local minute files.

    /// <summary>
    /// True when the minute file of the first data folder that holds one has no gap between the
    /// two dates that the gap classifier (piece .32) leaves unexplained.
    /// </summary>
    private bool HasContinuousCoverage(string symbol, string provider, DateTime dataStart, DateTime dataEnd)
        => !ScanForTimestampGaps(symbol, provider, dataStart, dataEnd, TimeSpan.FromMinutes(1));

    /// <summary>A gap longer than the threshold counts as filled when another data folder's file has no gap over it.</summary>
    private bool IsGapBackfilled(string symbol, string provider, BinaryBarReader.TimestampGap gap)
        => IsWindowBackfilled(symbol, provider, gap.PreviousUtc, gap.NextUtc);

    /// <summary>A grid-crossing gap: the window runs from the minute after the previous bar to just before the next.</summary>
    private bool IsGridGapBackfilled(string symbol, string provider, DateTime previousUtc, DateTime nextUtc)
        => IsWindowBackfilled(symbol, provider, previousUtc.AddMinutes(1), nextUtc.AddTicks(-1));

    /// <summary>A gap that crosses an expected bar: the window runs from the minute after the previous bar to the next.</summary>
    private bool IsCrossingGapBackfilled(string symbol, string provider, DateTime previousUtc, DateTime nextUtc)
        => IsWindowBackfilled(symbol, provider, previousUtc.AddMinutes(1), nextUtc);

    private bool IsWindowBackfilled(string symbol, string provider, DateTime fromUtc, DateTime toUtc)
    {
        // An empty window has nothing left to fill.
        if (toUtc <= fromUtc)
        {
            return true;
        }

        var normalizedSymbol = symbol.ToLowerInvariant();
        foreach (var dataSourceFolder in dataFileFolders)
        {
            var path = Path.Combine(
                TradingConfiguration.DataFolder,
                dataSourceFolder,
                provider,
                Messages.ErrorText.GapScanFolder(),
                normalizedSymbol + Messages.ErrorText.BarFileExtension());
            if (File.Exists(path)
                && BinaryBarReader.FindTimestampGapLongerThan(path, fromUtc, toUtc, TimeSpan.FromMinutes(1)) is null)
            {
                return true;
            }
        }

        return false;
    }

    // Piece .13: spot quotes, currency conversion and order routes.

    /// <summary>
    /// The currency that an amount of the symbol is quoted in: the letters four to six of a
    /// currency-pair name (EURUSD or EUR/USD give USD); null when the name is no pair.
    /// </summary>
    private static string? ResolveAccountLabel(PositionKey shared, string? profileId, string? symbolName)
    {
        var letters = symbolName?.Replace("/", string.Empty, StringComparison.Ordinal).Trim();
        if (string.IsNullOrEmpty(letters) || letters.Length < 6 || !letters[..6].All(char.IsLetter))
        {
            return null;
        }

        return letters[3..6].ToUpperInvariant();
    }

    /// <summary>The amount in the target currency at the given rate (one unit of from buys rate units of to); null without a rate.</summary>
    private static decimal? ConvertAmount(decimal amount, string fromCurrency, string toCurrency, decimal? rate)
    {
        if (string.Equals(fromCurrency, toCurrency, StringComparison.OrdinalIgnoreCase))
        {
            return amount;
        }

        return rate is > 0m ? amount * rate.Value : null;
    }

    /// <summary>The sessions still running on the shared broker connection.</summary>
    private int CountActiveSessions(PositionKey shared)
        => GetActiveSessions().Count(session => IsBoundToSharedBroker(session, shared));

    /// <summary>
    /// The session's numeric broker account: the connected client's account when it has one,
    /// else the one the start request named.
    /// </summary>
    private static (long AccountId, string? AccountCode) ResolveAccountId(LiveSessionEntry session)
    {
        var clientAccountId = session.BrokerClient?.AccountId ?? 0L;
        return clientAccountId > 0
            ? (clientAccountId, session.Request?.AccountCode)
            : (session.Request?.AccountId ?? 0L, session.Request?.AccountCode);
    }

    /// <summary>A broker timestamp in Unix milliseconds as UTC; null when it is not positive or out of range.</summary>
    private static DateTime? ConvertUnixTimeToUtc(long unixMilliseconds)
    {
        if (unixMilliseconds <= 0 || unixMilliseconds > DateTimeOffset.MaxValue.ToUnixTimeMilliseconds())
        {
            return null;
        }

        return DateTimeOffset.FromUnixTimeMilliseconds(unixMilliseconds).UtcDateTime;
    }

    /// <summary>The price a position of the side closes at: a short buys back at the ask, a long sells at the bid.</summary>
    private static decimal ResolveDirectionalPrice(string side, decimal bid, decimal ask)
        => string.Equals(side, Resources.ProviderCatalog.ShortSide(), StringComparison.OrdinalIgnoreCase) ? ask : bid;

    /// <summary>Whether a tracked order's kind is a working order's: accepted, not filled, cancelled, rejected or expired.</summary>
    private static bool IsOrderActive(string? kind)
        => Enum.TryParse<ProtoOAOrderStatus>(kind, ignoreCase: true, out var status)
            && status == ProtoOAOrderStatus.OrderStatusAccepted;

    /// <summary>The route that names the session as an order's owner.</summary>
    private static OrderRoute BuildOrderRoute(LiveSessionEntry session)
        => new(Localization.Messages.dLA(), session.Request?.Algorithm, session.Id);

    /// <summary>The one running session whose id the order's comment carries (and that trades the symbol, when one is named).</summary>
    private OrderRoute? MatchOrderByComment(string? comment, string? symbolName)
        => string.IsNullOrWhiteSpace(comment)
            ? null
            : MatchSingleSession(session => comment.Contains(session.Id, StringComparison.Ordinal)
                && (string.IsNullOrWhiteSpace(symbolName) || string.Equals(GetSessionSymbol(session).Ticker, symbolName, StringComparison.OrdinalIgnoreCase)));

    /// <summary>The one running session whose instance key or id ends the order's label.</summary>
    private OrderRoute? MatchOrderByLabel(string? label, string? comment)
        => string.IsNullOrWhiteSpace(label)
            ? null
            : MatchSingleSession(session => label.EndsWith("-" + session.Id, StringComparison.Ordinal)
                || (!string.IsNullOrWhiteSpace(session.Request?.InstanceKey)
                    && label.EndsWith("-" + session.Request.InstanceKey, StringComparison.Ordinal)));

    /// <summary>The one running session that trades the symbol, for an order with no label of its own.</summary>
    private OrderRoute? MatchOrderBySymbol(string? label, string? symbolName)
        => !string.IsNullOrWhiteSpace(label) || string.IsNullOrWhiteSpace(symbolName)
            ? null
            : MatchSingleSession(session => string.Equals(GetSessionSymbol(session).Ticker, symbolName, StringComparison.OrdinalIgnoreCase));

    private OrderRoute? MatchSingleSession(Func<LiveSessionEntry, bool> predicate)
    {
        var matches = GetActiveSessions().Where(predicate).Take(2).ToList();
        return matches.Count == 1 ? BuildOrderRoute(matches[0]) : null;
    }

    // Piece .29: fill-latency windows and the lots a session may still allocate.

    private sealed partial class LiveSessionEntry
    {
        public object FillStateSync { get; } = new();
        public object AllocationGate { get; } = new();
        public bool IsApplyingFill { get; set; }
        public ConcurrentDictionary<long, decimal> InFlightFills { get; } = new();
        /// <summary>Position updates still queued for the session, by position id, with the time they were queued.</summary>
        public ConcurrentDictionary<long, DateTime> PendingPositionUpdates { get; } = new();
        public ConcurrentQueue<ProtoOAExecutionEvent> QueuedExecutionEvents { get; } = new();
        /// <summary>Broker protection orders' targets by order id: the sign of the protected side and its lots.</summary>
        public ConcurrentDictionary<long, (int Direction, decimal Quantity)> BrokerProtectionTargets { get; } = new();
    }

    /// <summary>The broker connection the session trades through, for the logs.</summary>
    private static string? GetBrokerKey(LiveSessionEntry session) => session.SharedBrokerKey;

    /// <summary>
    /// When the fill-latency window ends, the position's grant is released, so a later check
    /// inside no window treats the position's protection as due again.
    /// </summary>
    private static void ArmPositionFillProtection(LiveSessionEntry session, long positionId, TimeSpan remainingWindow)
        => _ = Task.Delay(remainingWindow, session.Cts.Token).ContinueWith(
            _ => session.RecentlyExemptedPositionIds.TryRemove(positionId, out int _),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnRanToCompletion,
            TaskScheduler.Default);

    /// <summary>The session and the execution views of its added instruments, each once.</summary>
    private static IEnumerable<LiveSessionEntry> EnumerateSessionAccountingGroups(LiveSessionEntry session)
    {
        yield return session;
        foreach (var view in session.ExecutionInstruments.Values
                     .Select(instrument => instrument.ExecutionView)
                     .Where(view => view is not null && !ReferenceEquals(view, session))
                     .Distinct())
        {
            yield return view!;
        }
    }

    /// <summary>A group on a shared broker connection counts only the allocation that the broker backs.</summary>
    private static bool RequiresBrokerBackedAllocation(LiveSessionEntry group)
        => !string.IsNullOrWhiteSpace(group.SharedBrokerKey);

    private static bool IsPositionUpdatePending(LiveSessionEntry group, long positionId)
        => group.PendingPositionUpdates.ContainsKey(positionId);

    /// <summary>The symbol the engine trades for the group.</summary>
    private static Symbol GetTargetSymbol(LiveSessionEntry group) => group.EngineSymbol ?? group.Symbol;

    private static decimal ToBrokerLots(LiveBrokerQuantityContract contract, decimal nativeQuantity)
        => contract.ConvertNativeToLots(nativeQuantity);

    /// <summary>The broker's net position of the session's symbol on its shared connection; null when none is known.</summary>
    private decimal? GetBrokerNetPositionLots(LiveSessionEntry session)
        => !string.IsNullOrWhiteSpace(session.SharedBrokerKey)
           && sharedBrokerStates.TryGetValue(session.SharedBrokerKey, out var shared)
           && shared.AccountNetBySymbol.TryGetValue(session.BrokerSymbolId, out var net)
            ? net
            : null;

    /// <summary>The session's local order id of a broker order: a pending order's mapping, then a tracked or a known order.</summary>
    private static long? FindLocalOrderId(LiveSessionEntry session, long brokerOrderId)
    {
        if (brokerOrderId <= 0)
        {
            return null;
        }

        if (session.PendingOrderIdsByBrokerId.TryGetValue(brokerOrderId, out var pendingLocalId))
        {
            return pendingLocalId;
        }

        foreach (var (localId, tracked) in session.TrackedOrders)
        {
            if (tracked.CTraderOrderId == brokerOrderId || tracked.BrokerOrderId == brokerOrderId)
            {
                return localId;
            }
        }

        foreach (var (localId, order) in session.Orders)
        {
            if (order.BrokerOrderId == brokerOrderId)
            {
                return localId;
            }
        }

        return null;
    }
}
