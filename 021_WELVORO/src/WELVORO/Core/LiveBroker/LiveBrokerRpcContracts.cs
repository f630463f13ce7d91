/*
 * Defines the wire-level request and response shapes for the LiveBroker depth, market-by-order and
 * futures actions, along with the string mapping for trade aggressors. The aggressor helpers turn
 * the TradeAggressor enum into lowercase wire strings and back. The futures roll request carries
 * optional per-request overrides: From flattens a FuturesRollPolicy into those fields, and
 * ToPolicy validates them and rebuilds a policy on top of FuturesRollPolicy.Default.
 */
using System.IO;
using WELVORO.Core.MarketData;
using WELVORO.Core.Futures;


namespace WELVORO.Core.LiveBroker;

/// <summary>
/// Canonical trade-aggressor wire values for LiveBroker Actions 59/60.
/// </summary>
public static class LiveBrokerTradeAggressors
{
    public const string Buy = "buy";
    public const string Sell = "sell";
    public const string Unknown = "unknown";

    /// <summary>
    /// Any enum value other than Buy or Sell is sent as "unknown".
    /// </summary>
    public static string ToWire(TradeAggressor aggressor) => aggressor switch
    {
        TradeAggressor.Buy => Buy,
        TradeAggressor.Sell => Sell,
        _ => Unknown,
    };

    public static bool TryParse(string? value, out TradeAggressor aggressor)
    {
        // Matching is exact and case-sensitive, so "Buy" or " buy" falls to the default branch;
        // null is folded to empty so it does the same.
        switch (value ?? string.Empty)
        {
            case Buy:
                aggressor = TradeAggressor.Buy;
                return true;
            case Sell:
                aggressor = TradeAggressor.Sell;
                return true;
            case Unknown:
                aggressor = TradeAggressor.Unknown;
                return true;
            // A failed parse still sets the out value to Unknown, so callers that ignore the
            // return value get Unknown.
            default:
                aggressor = TradeAggressor.Unknown;
                return false;
        }
    }
}

/// <summary>
/// Request DTO for Action 51 (Subscribe depth-of-market levels).
/// </summary>
public sealed class LiveBrokerSubscribeDepthRequest
{
    public required long SymbolId { get; init; }
    public required int MaxLevels { get; init; }

}

/// <summary>
/// Request DTO for Action 53 (Subscribe market-by-order).
/// </summary>
public sealed class LiveBrokerSubscribeMarketByOrderRequest
{
    public required long SymbolId { get; init; }
    public required int MaxLevels { get; init; }
    public required int MaxOrdersPerLevel { get; init; }

}

/// <summary>
/// Request DTO for Action 56 (get futures contracts within a root).
/// </summary>
public sealed class LiveBrokerFuturesContractsRequest
{
    public required string Root { get; init; }
    public string? Exchange { get; init; }
}

/// <summary>
/// Request DTO for Action 57 (exact futures contract specification).
/// </summary>
public sealed class LiveBrokerFuturesContractSpecRequest
{
    public required string Symbol { get; init; }
    public string? Exchange { get; init; }
}

/// <summary>
/// Request DTO for Action 58 (resolve futures front month on a request-time
/// roll policy).
/// </summary>
public sealed class LiveBrokerFuturesRollRequest
{
    public required string Root { get; init; }
    public string? Exchange { get; init; }
    public string? Mode { get; init; }
    public int? DaysBeforeExpiry { get; init; }
    public int? CandidateCount { get; init; }
    public int? ExpiryWarningDays { get; init; }

    /// <summary>
    /// A null policy leaves every override null, so ToPolicy on the result returns null. Mode is
    /// sent as the enum member's name.
    /// </summary>
    public static LiveBrokerFuturesRollRequest From(
        string root,
        string? exchange,
        FuturesRollPolicy? policy) => new()
        {
            Root = root,
            Exchange = exchange,
            Mode = policy?.Mode.ToString(),
            DaysBeforeExpiry = policy?.DaysBeforeExpiry,
            CandidateCount = policy?.CandidateCount,
            ExpiryWarningDays = policy?.ExpiryWarningDays,
        };

    /// <summary>
    /// Converts optional request overrides onto the request-time roll policy.
    /// Null inputs retain existing local request behavior.
    /// </summary>
    public FuturesRollPolicy? ToPolicy()
    {
        // With no overrides at all, null is returned rather than a copy of the defaults.
        if (Mode is null
            && !DaysBeforeExpiry.HasValue
            && !CandidateCount.HasValue
            && !ExpiryWarningDays.HasValue)
        {
            return null;
        }

        // Every field that is not overridden keeps its default. For example, only DaysBeforeExpiry
        // = 5 gives the default mode, 5 days, and the default candidate and warning counts.
        var defaults = FuturesRollPolicy.Default;
        var mode = defaults.Mode;
        // TryParseRollMode writes into mode directly, so the default mode is replaced only when a
        // Mode string is present and parses.
        if (Mode is not null
            && !LiveBrokerFuturesWire.TryParseRollMode(Mode, out mode))
        {
            throw new InvalidDataException(
                $"Unknown futures roll mode '{Mode}'.");
        }

        var hasDays = DaysBeforeExpiry.HasValue;
        if (hasDays)
        {
            var days = DaysBeforeExpiry!.Value;
            // The accepted range is 0 through 366 inclusive.
            if (days < 0 || days > 366)
                throw new InvalidDataException(
                    "Futures roll days must be 0 or between 1 and 366.");
        }

        var hasCandidates = CandidateCount.HasValue;
        if (hasCandidates)
        {
            var candidates = CandidateCount!.Value;
            // The accepted range is 1 through 24 inclusive, so 25 throws.
            if (candidates < 1 || candidates > 24)
                throw new InvalidDataException(
                    "Futures roll candidates must be between 1 and 25.");
        }

        var hasWarning = ExpiryWarningDays.HasValue;
        if (hasWarning)
        {
            var warning = ExpiryWarningDays!.Value;
            // The accepted range is 0 through 366 inclusive.
            if (warning < 0 || warning > 366)
                throw new InvalidDataException(
                    "Futures roll expiry warning days must be between 0 and 24.");
        }

        // All three numeric checks run before this point, so a single out-of-range value aborts
        // the whole conversion without building a partial policy.
        return new FuturesRollPolicy
        {
            Mode = mode,
            DaysBeforeExpiry = hasDays
                ? DaysBeforeExpiry!.Value
                : defaults.DaysBeforeExpiry,
            CandidateCount = hasCandidates
                ? CandidateCount!.Value
                : defaults.CandidateCount,
            ExpiryWarningDays = hasWarning
                ? ExpiryWarningDays!.Value
                : defaults.ExpiryWarningDays,
        };
    }
}

/// <summary>
/// Tick-size rule returned by Actions 57/58, a simple boundary/size pair.
/// </summary>
public sealed class LiveBrokerFuturesTickRuleDto
{
    /// <summary>
    /// Pairs a price boundary with the tick size returned alongside it by Actions 57/58.
    /// </summary>
    public required decimal FromPrice { get; init; }
    public required decimal TickSize { get; init; }
}
