using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace WELVORO.Core.LiveBroker;

/// <summary>
/// Durable EQUITY history for HFM summary and HFT accounting parity. Persisted history
/// is required; real-time push or quote-derived marks are not.
/// </summary>
public sealed class LiveBrokerEquityPoint
{
    /// <summary>Point timestamp, UTC.</summary>
    public DateTime TimeUtc { get; init; }

    /// <summary>Broker EQUITY in deposit currency.</summary>
    public decimal Equity { get; init; }
}

/// <summary>
/// Durable non-trading account transfer. Portfolio equity reporting treats transfers
/// as external capital movement rather than realized or unrealized market P&amp;L.
/// </summary>
public sealed class LiveBrokerAccountCashFlow
{
    /// <summary>UTC timestamp reported by the broker.</summary>
    public DateTime TimeUtc { get; init; }

    /// <summary>Signed account-currency amount. Positive means capital entered.</summary>
    public decimal Amount { get; init; }

    /// <summary>Stable broker- or bridge-owned kind code; not free-form log text.</summary>
    public string Kind { get; init; } = null!;
}

/// <summary>
/// Current broker account value snapshot. Optional fields remain null when a broker
/// does not expose that value; callers must not infer them from replay or history.
/// </summary>
public sealed class LiveBrokerGetAccountValuesRequest
{
}

/// <summary>Account value payload returned by a capability-gated broker.</summary>
public sealed class LiveBrokerGetAccountValuesResponse
{
    /// <summary>Broker-reported values.</summary>
    public LiveBrokerAccountValues Values { get; init; }
}

/// <summary>Bounded durable equity-history read with UTC instants.</summary>
public sealed class LiveBrokerEquityHistoryRequest
{
    /// <summary>
    /// Upper bound on ToUtc minus FromUtc, enforced by Validate.
    /// </summary>
    public static readonly TimeSpan MaximumSpan = TimeSpan.FromDays(400);

    /// <summary>Inclusive UTC start.</summary>
    public DateTime FromUtc { get; init; }

    /// <summary>Inclusive UTC end. At most 400 days from FromUtc.</summary>
    public DateTime ToUtc { get; init; }

    public void Validate()
    {
        // DateTime comparison ignores Kind, so local or unspecified values would be compared as
        // wall-clock numbers. Both ends must be UTC before any range check.
        if (FromUtc.Kind != DateTimeKind.Utc || ToUtc.Kind != DateTimeKind.Utc)
        {
            throw new InvalidDataException(
                LiveBrokerStrings.PP);
        }
        // This must run before the span check, because a reversed range has a negative span that
        // would pass it. Equal bounds are allowed since both ends are inclusive.
        if (ToUtc < FromUtc)
        {
            throw new InvalidDataException(LiveBrokerStrings.PQ);
        }
        // A span of exactly 400 days passes; one tick more fails.
        if (ToUtc - FromUtc > MaximumSpan)
        {
            throw new InvalidDataException(
                LiveBrokerStrings.PR);
        }
    }
}

/// <summary>
/// Durable daily equity history. Points are ordered by time; samples may be service
/// observations or broker EQUITY events, and both remain tagged as broker events.
/// </summary>
public sealed class LiveBrokerGetDailyEquityResponse
{
    /// <summary>Ordered equity history.</summary>
    public List<LiveBrokerEquityPoint> Points { get; init; }
}

/// <summary>Durable transfer history for equity reporting and dashboard uptime.</summary>
public sealed class LiveBrokerGetAccountCashFlowsResponse
{
    /// <summary>Ordered cash-flow history.</summary>
    public List<LiveBrokerAccountCashFlow> CashFlows { get; init; }
}

/// <summary>Typed capability names. Never branch on marketplace provider ids.</summary>
public static class LiveBrokerCapabilityNames
{
    public const string Depth = "depth";
    public const string MarketByOrder = "market_by_order";
    public const string TradePrints = "trade_prints";
    public const string TradeTickHistory = "trade_tick_history";
    public const string LatestQuote = "latest_quote";
    public const string AlpacaMarketDataConfirmation = "alpaca_market_data_confirmation";
    public const string FuturesContracts = "futures_contracts";
    public const string TimeInForceOrders = "time_in_force_orders";
    public const string TimeInForceDurationPrefix = "time_in_force_orders:";
    public const string ExecutionInventoryAdjustments = "execution_inventory_adjustments";
    public const string ProtectionOrders = "protection_orders";
    public const string NativeProtectionExecutions = "native_protection_executions";
    public const string OwnedPositionReduction = "owned_position_reduction";
    public const string PositionProtectionAmendment = "position_protection_amendment";
    public const string ExpiredContractHistory = "expired_contract_history";
    public const string AccountValues = "account_values";
    public const string EquityHistory = "equity_history";
    public const string MarketDataRoutes = "market_data_routes";
    public const string SymbolSearch = "symbol_search";
    public const string ExecutionFees = "execution_fees";
    public const string ReadableDealHistory = "readable_deal_history";
    public const string AccountPositions = "account_positions";
    public const string AccountPositionsPush = "account_positions_push";
    public const string OwnedExitOrderProbe = "owned_exit_order_probe";
    public const string OwnedProtectionAmend = "owned_protection_amend";
    public const string ProtectionResizePolicy = "protection_resize_policy";

    /// <summary>
    /// Example: "day" becomes "time_in_force_orders:day". A null, empty, whitespace or otherwise
    /// invalid code throws instead of building a name.
    /// </summary>
    public static string ForTimeInForce(string duration)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(duration, nameof(duration));
        if (!IsSupportedTimeInForceCode(duration))
        {
            throw new ArgumentException(LiveBrokerStrings.PU, nameof(duration));
        }
        return TimeInForceDurationPrefix + duration;
    }

    /// <summary>The trusted allowlist values advertised by a provider, stripped and unique.</summary>
    public static string[] GetSupportedTimeInForce(
        IEnumerable<string>? capabilities)
    {
        // A null sequence is treated as empty. The input is materialised once because it is
        // searched twice.
        var advertised = capabilities?.ToArray() ?? [];
        // Duration entries count only when the bare TimeInForceOrders name is also advertised;
        // without it, any prefixed entries are ignored and the result is empty.
        if (!advertised.Contains(
            TimeInForceOrders,
            StringComparer.Ordinal))
        {
            return [];
        }
        // Example: ["time_in_force_orders", "time_in_force_orders:day",
        // "time_in_force_orders:day", "time_in_force_orders:DAY"] yields ["day"]. The duplicate is
        // dropped and the uppercase code fails the character rule.
        return advertised
            .Where(item => item.StartsWith(
                TimeInForceDurationPrefix,
                StringComparison.Ordinal))
            .Select(item => item[TimeInForceDurationPrefix.Length..])
            .Where(IsSupportedTimeInForceCode)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// A valid code is 1 to 32 characters of lowercase ASCII letters, digits or underscore. The
    /// same rule guards ForTimeInForce and the advertised list, so names built here round-trip
    /// through GetSupportedTimeInForce.
    /// </summary>
    private static bool IsSupportedTimeInForceCode(string value)
    {
        if (value.Length is < 1 or > 32)
        {
            return false;
        }
        return value.All(c =>
            c is (>= '0' and <= '9') or (>= 'a' and <= 'z') or '_');
    }

    /// <summary>Public capability contract for each runtime broker interface.</summary>
    public static string? ForInterface(Type capabilityInterface)
    {
        // A null type throws rather than returning null, so null always means "no mapped
        // capability".
        ArgumentNullException.ThrowIfNull(capabilityInterface, LiveBrokerStrings.PV);
        if (capabilityInterface == typeof(ILiveBrokerDepthStream))
        {
            return Depth;
        }
        if (capabilityInterface == typeof(ILiveBrokerMarketByOrderStream))
        {
            return MarketByOrder;
        }
        if (capabilityInterface == typeof(ILiveBrokerTradePrintStream))
        {
            return TradePrints;
        }
        if (capabilityInterface == typeof(ILiveBrokerTradeTickHistory))
        {
            return TradeTickHistory;
        }
        if (capabilityInterface == typeof(ILiveBrokerLatestQuoteSource))
        {
            return LatestQuote;
        }
        if (capabilityInterface == typeof(ILiveBrokerFuturesContractSource))
        {
            return FuturesContracts;
        }
        // Any type assignable to ILiveBrokerTimeInForceCapability maps here, including derived
        // interfaces, unlike the exact-type checks around it.
        if (typeof(ILiveBrokerTimeInForceCapability).IsAssignableFrom(capabilityInterface))
        {
            return TimeInForceOrders;
        }
        if (capabilityInterface == typeof(ILiveBrokerExecutionInventoryAdjustmentSource))
        {
            return ExecutionInventoryAdjustments;
        }
        if (capabilityInterface == typeof(ILiveBrokerProtectionOrderSource))
        {
            return ProtectionOrders;
        }
        if (capabilityInterface == typeof(ILiveBrokerNativeProtectionExecutionSource))
        {
            return NativeProtectionExecutions;
        }
        // Matches every closed construction of the generic interface, and the open definition
        // itself, whatever the type arguments.
        if (capabilityInterface.IsGenericType &&
            capabilityInterface.GetGenericTypeDefinition() ==
                typeof(ILiveBrokerOwnedPositionReduction<,>))
        {
            return OwnedPositionReduction;
        }
        if (capabilityInterface == typeof(ILiveBrokerPositionProtectionCapabilities))
        {
            return PositionProtectionAmendment;
        }
        if (capabilityInterface == typeof(ILiveBrokerExpiredContractHistorySource))
        {
            return ExpiredContractHistory;
        }
        if (capabilityInterface == typeof(ILiveBrokerAccountValuesSource))
        {
            return AccountValues;
        }
        if (capabilityInterface == typeof(ILiveBrokerEquityHistorySource))
        {
            return EquityHistory;
        }
        if (capabilityInterface == typeof(ILiveBrokerMarketDataRouteSource))
        {
            return MarketDataRoutes;
        }
        if (capabilityInterface == typeof(ILiveBrokerSymbolSearchSource))
        {
            return SymbolSearch;
        }
        if (capabilityInterface == typeof(ILiveBrokerExecutionFeeSource))
        {
            return ExecutionFees;
        }
        if (capabilityInterface.IsGenericType &&
            capabilityInterface.GetGenericTypeDefinition() ==
                typeof(ILiveBrokerReadableDealHistorySource<>))
        {
            return ReadableDealHistory;
        }
        if (capabilityInterface == typeof(ILiveBrokerAccountPositions))
        {
            return AccountPositions;
        }
        if (capabilityInterface == typeof(ILiveBrokerOwnedExitOrderProbe))
        {
            return OwnedExitOrderProbe;
        }
        if (capabilityInterface == typeof(ILiveBrokerProtectionResizePolicy))
        {
            return ProtectionResizePolicy;
        }
        if (capabilityInterface.IsGenericType &&
            capabilityInterface.GetGenericTypeDefinition() ==
                typeof(ILiveBrokerOwnedProtectionAmend<>))
        {
            return OwnedProtectionAmend;
        }
        // Types with no mapping return null. AccountPositionsPush and AlpacaMarketDataConfirmation
        // have no interface mapped here.
        return null;
    }
}

/// <summary>Applies a broker's explicit capability contract, rejecting interface-only forgery.</summary>
public static class LiveBrokerCapabilities
{
    public static bool TryGet<TCapability>(
        object client,
        [NotNullWhen(true)] out TCapability? capability)
        where TCapability : class
    {
        // A client passes only when it both implements the interface and its own gate confirms the
        // capability, so implementing the interface alone is never enough. A client without
        // ILiveBrokerCapabilityGate always yields false.
        if (client is TCapability typed &&
            client is ILiveBrokerCapabilityGate gate &&
            gate.SupportsCapability(typeof(TCapability)))
        {
            capability = typed;
            return true;
        }
        // The out value is set to null on every failed path to satisfy the NotNullWhen(true)
        // contract.
        capability = null;
        return false;
    }

    /// <summary>
    /// Same gate rule as TryGet, with the typed instance discarded.
    /// </summary>
    public static bool Supports<TCapability>(object client) where TCapability : class
    {
        return TryGet<TCapability>(client, out _);
    }
}
