/*
 * Declares the capability interfaces a live broker can expose: capability checks, time-in-force
 * lists, reconnect and transport health, depth and market-by-order streams, working protection
 * orders, execution fees and inventory adjustments, paged deal history, expired-contract history
 * and futures contract data. The futures interface pairs three abstract broker calls with default
 * methods that add an expiry-month filter and an as-of roll recommendation on top of them, so an
 * implementer only supplies the broker round trips.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
using WELVORO.Core.MarketData;

namespace WELVORO.Core.LiveBroker;

public enum BrokerEntryProtectionKind
{
    /// <summary>
    /// Values start at 1, so a zero default is neither kind.
    /// </summary>
    RelativeDistances = 1,
    AbsolutePrices = 2,
}

public enum LiveBrokerSpotSubscriptionState
{
    /// <summary>
    /// NotTracked is zero, so an unset state reads as NotTracked.
    /// </summary>
    NotTracked = 0,
    Confirmed = 1,
    Restored = 2,
}

public interface ILiveBrokerCapabilityGate
{
    /// <summary>
    /// Takes the capability interface as a Type, so a caller can ask about any capability without
    /// casting the broker object first.
    /// </summary>
    bool SupportsCapability(Type capabilityInterface);
}

public interface ILiveBrokerPositionProtectionCapabilities
{
    bool SupportsAmendPositionProtection { get; }
}

public interface ILiveBrokerTimeInForceCapability
{
    IReadOnlyList<string> SupportedTimeInForce { get; }
}

public interface ILiveBrokerReconnectStatusSource
{
    LiveBrokerReconnectStatus GetReconnectStatus();
}

public interface ILiveBrokerTransportHealthSource
{
    event EventHandler<LiveBrokerTransportLost>? TransportLost;

    event EventHandler<LiveBrokerSpotSubscriptionRestored>? SpotSubscriptionRestored;

    LiveBrokerTransportHealth GetTransportHealth();

    Task<LiveBrokerSpotSubscriptionState> ConfirmSpotSubscriptionAsync(
        long symbolId,
        CancellationToken cancellationToken = default);
}

public interface ILiveBrokerUpstreamReconnectSource
{
    Task ReconnectUpstreamAsync(
        string reason,
        CancellationToken cancellationToken);
}

public interface ILiveBrokerDepthStream
{
    event EventHandler<DepthSnapshot>? DepthUpdated;

    Task SubscribeDepthAsync(
        long symbolId,
        int maxLevels,
        CancellationToken cancellationToken = default);

    Task UnsubscribeDepthAsync(
        long symbolId,
        CancellationToken cancellationToken = default);

    DepthSnapshot? GetDepthSnapshot(long symbolId);
}

public interface ILiveBrokerMarketByOrderStream
{
    event EventHandler<MarketByOrderSnapshot>? MarketByOrderUpdated;

    Task SubscribeMarketByOrderAsync(
        long symbolId,
        int maxLevels,
        int maxOrdersPerLevel,
        CancellationToken cancellationToken = default);

    Task UnsubscribeMarketByOrderAsync(
        long symbolId,
        CancellationToken cancellationToken = default);
}
public interface ILiveBrokerProtectionOrderSource
{
    IReadOnlyList<LiveBrokerProtectionOrder> GetWorkingProtectionOrders(long symbolId);
}

public interface ILiveBrokerExecutionFeeSource
{
    Task<IReadOnlyList<LiveBrokerExecutionFee>> GetExecutionFeesAsync(
        IReadOnlyList<long> dealIds,
        CancellationToken cancellationToken = default);
}

public interface ILiveBrokerExecutionInventoryAdjustmentSource
{
    /// <summary>
    /// Try pattern: NotNullWhen(true) tells nullable analysis that adjustment is non-null only when
    /// the method returns true.
    /// </summary>
    bool TryGetExecutionInventoryAdjustment(
        long dealId,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out LiveBrokerExecutionInventoryAdjustment? adjustment);
}

public interface ILiveBrokerReadableDealHistorySource<TDeal>
{
    Task<LiveBrokerReadableDealHistory<TDeal>> GetReadableDealHistoryAsync(
        long fromTimestamp,
        long toTimestamp,
        int limit = 250,
        CancellationToken cancellationToken = default);
}

public interface ILiveBrokerExpiredContractHistorySource
{
    Task<LiveBrokerExpiredContractHistoryResponse> GetExpiredContractHistoryAsync(
        LiveBrokerExpiredContractHistoryRequest request,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Broker-owned futures reference data and roll discovery.
/// </summary>
public interface ILiveBrokerFuturesContractSource
{
    /// <summary>
    /// These three calls are what an implementer must supply; the overloads below are default
    /// interface members, reachable through an ILiveBrokerFuturesContractSource reference unless
    /// the implementer declares its own.
    /// </summary>
    Task<IReadOnlyList<Futures.FuturesContractSpec>> GetFuturesContractsAsync(
        string root,
        string exchange,
        CancellationToken cancellationToken = default);

    Task<Futures.FuturesContractSpec> GetFuturesContractSpecAsync(
        string symbol,
        string exchange,
        CancellationToken cancellationToken = default);

    Task<Futures.FuturesRollRecommendation> GetFuturesRollRecommendationAsync(
        string root,
        string exchange,
        Futures.FuturesRollPolicy? policy = null,
        CancellationToken cancellationToken = default);

    /// <summary>The root's contracts of one expiry month (yyyy-MM or yyyyMM); all of them when none is named.</summary>
    async Task<IReadOnlyList<Futures.FuturesContractSpec>> GetFuturesContractsAsync(string root, string exchange, string? expiryMonth)
    {
        // expiryMonth has no default, so this two-argument call binds to the abstract overload
        // rather than recursing; every listed contract is fetched and the month filter is applied
        // locally.
        var contracts = await GetFuturesContractsAsync(root, exchange).ConfigureAwait(false);
        // A null parse result means no filter, and the full list is returned as is; otherwise only
        // contracts whose ContractMonth equals the parsed month are copied into a new collection.
        var month = Futures.FuturesContractMonths.Parse(expiryMonth);
        return month is null ? contracts : [.. contracts.Where(contract => contract.ContractMonth == month)];
    }

    /// <summary>The contract a symbol names, or for a root with an expiry month the root's contract of that month.</summary>
    async Task<Futures.FuturesContractSpec?> GetFuturesContractSpecAsync(string symbol, string exchange, string? expiryMonth)
        => Futures.FuturesContractMonths.Parse(expiryMonth) is null
            ? await GetFuturesContractSpecAsync(symbol, exchange).ConfigureAwait(false)
            : (await GetFuturesContractsAsync(symbol, exchange, expiryMonth).ConfigureAwait(false)).FirstOrDefault();

    /// <summary>The roll recommendation as of a time: the broker's own now when none is given, else the root's contracts ranked on the UTC date of that time.</summary>
    async Task<Futures.FuturesRollRecommendation> GetFuturesRollRecommendationAsync(string root, string exchange, Futures.FuturesRollPolicy? policy, DateTime? asOfUtc)
    {
        // With no time given, the call goes straight to the abstract overload with the default
        // cancellation token.
        if (asOfUtc is null)
            return await GetFuturesRollRecommendationAsync(root, exchange, policy).ConfigureAwait(false);
        // With a time, the recommendation is computed locally from the full contract list, so the
        // broker's own recommendation call is not used.
        var contracts = await GetFuturesContractsAsync(root, exchange).ConfigureAwait(false);
        // Recommend is handed contracts[0] for provider id and exchange, so an empty list is
        // rejected here instead of failing with an index error.
        if (contracts.Count == 0)
            throw new InvalidOperationException($"No futures contracts of '{root}' on '{exchange}' are listed.");
        // Provider id and exchange come from the first contract, not from the exchange argument; a
        // null policy becomes FuturesRollPolicy.Default, and only the date part of asOfUtc is
        // passed, so two times on the same day give the same inputs.
        return Futures.FuturesRollCalculator.Recommend(
            contracts[0].ProviderId, root, contracts[0].Exchange, contracts, policy ?? Futures.FuturesRollPolicy.Default, DateOnly.FromDateTime(asOfUtc.Value));
    }
}
