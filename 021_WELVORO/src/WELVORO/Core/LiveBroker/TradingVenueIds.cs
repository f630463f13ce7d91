/*
 * Defines the string ids for brokers and data providers, case-insensitive membership tests over
 * them, and a normalizer that trims, lowercases and canonicalizes an id. The membership tests
 * compare the raw string without trimming, so " rithmic " is not a futures venue unless it is
 * normalized first. TryNormalize recognizes only a subset of the constants, and Normalize wraps it
 * and throws where it would report failure.
 */
namespace WELVORO.Core.LiveBroker;

/// <summary>
/// Stable broker/provider identifiers.
/// </summary>
public static class TradingVenueIds
{
    public const string CTrader = "ctrader";
    /// <summary>
    /// Normalization maps this id to the plain cTrader id, so normalized values never hold it.
    /// </summary>
    public const string CTraderReplica = "ctrader-replica";
    public const string Alpaca = "alpaca";
    public const string AlpacaCrypto = "alpaca-crypto";
    public const string AlpacaBroker = "alpaca-broker";
    public const string Binance = "binance";
    public const string InteractiveBrokers = "interactivebrokers";
    public const string InteractiveBrokersCrypto = "interactivebrokers-crypto";
    public const string Massive = "massive";
    public const string Simulation = "simulation";
    public const string Usa = "usa";
    public const string Rithmic = "rithmic";
    public const string Cqg = "cqg";
    public const string TradeStation = "tradestation";
    public const string Darwinex = "darwinex";
    public const string HotForex = "hotforex";
    /// <summary>The broker id of an instrument mapping that replays another market's data; its FeedMarket names that market.</summary>
    public const string Replay = "replay";

    /// <summary>
    /// Covers Rithmic and CQG only. TradingVenueDataPaths uses it to skip the schedule lookup for
    /// these venues.
    /// </summary>
    public static bool IsFuturesVenue(string? providerId)
        => string.Equals(providerId, Rithmic, StringComparison.OrdinalIgnoreCase)
        || string.Equals(providerId, Cqg, StringComparison.OrdinalIgnoreCase);

    /// <summary>Exactly the simulation id, case-insensitive; null is false.</summary>
    public static bool IsSimulation(string? providerId)
        => string.Equals(providerId, Simulation, StringComparison.OrdinalIgnoreCase);

    /// <summary>Exactly the Rithmic id, case-insensitive; null is false.</summary>
    public static bool IsRithmicFutures(string? providerId)
        => string.Equals(providerId, Rithmic, StringComparison.OrdinalIgnoreCase);

    /// <summary>Exactly the CQG id, case-insensitive; null is false.</summary>
    public static bool IsCqgFutures(string? providerId)
        => string.Equals(providerId, Cqg, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matches the Alpaca stock and crypto ids but not the alpaca-broker id.
    /// </summary>
    public static bool IsAlpaca(string? providerId)
        => providerId is not null
           && (string.Equals(providerId, Alpaca, StringComparison.OrdinalIgnoreCase)
               || string.Equals(providerId, AlpacaCrypto, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Counts plain binance along with the two crypto-suffixed ids.
    /// </summary>
    public static bool IsSpotCrypto(string? providerId)
        => string.Equals(providerId, AlpacaCrypto, StringComparison.OrdinalIgnoreCase)
           || string.Equals(providerId, Binance, StringComparison.OrdinalIgnoreCase)
           || string.Equals(providerId, InteractiveBrokersCrypto, StringComparison.OrdinalIgnoreCase);

    public static bool IsInteractiveBrokers(string? providerId)
        => providerId is not null
           && (string.Equals(providerId, InteractiveBrokers, StringComparison.OrdinalIgnoreCase)
               || string.Equals(providerId, InteractiveBrokersCrypto, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Normalizes supported trading provider IDs.
    /// </summary>
    public static string Normalize(string? providerId)
    {
        // Whitespace-only input fails here with its own message before TryNormalize is tried.
        if (string.IsNullOrWhiteSpace(providerId))
            throw new ArgumentException("Provider ID cannot be null or empty.", nameof(providerId));

        if (TryNormalize(providerId, out var normalizedProviderId))
            return normalizedProviderId;

        // Reached for non-blank ids that TryNormalize does not recognize, such as "tradestation"
        // or "alpaca-broker"; the message echoes the raw input.
        throw new ArgumentException(
            $"Unsupported trading provider ID '{providerId}'. Valid IDs are: {Alpaca}, {AlpacaCrypto}, {Binance}, {InteractiveBrokers}, {Massive}, {Simulation}, and {CTrader}.",
            nameof(providerId));
    }

    /// <summary>
    /// Attempts to normalize a supported trading provider ID.
    /// </summary>
    public static bool TryNormalize(string? providerId, out string normalizedProviderId)
    {
        // Trimming and lowercasing come before matching, so " CTrader-Replica " becomes "ctrader".
        // Null, and the tradestation, darwinex, hotforex, alpaca-broker and replay ids, fall to
        // the empty default.
        normalizedProviderId = providerId?.Trim().ToLowerInvariant() switch
        {
            CTrader or CTraderReplica => CTrader,
            AlpacaCrypto => AlpacaCrypto,
            Alpaca => Alpaca,
            InteractiveBrokersCrypto => InteractiveBrokersCrypto,
            InteractiveBrokers => InteractiveBrokers,
            Binance => Binance,
            Massive => Massive,
            Simulation => Simulation,
            Usa => Usa,
            Rithmic => Rithmic,
            Cqg => Cqg,
            _ => string.Empty
        };

        // Failure is marked by an empty out value, so callers should test the return value rather
        // than read the out value alone.
        return !string.IsNullOrWhiteSpace(normalizedProviderId);
    }
}
