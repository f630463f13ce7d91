/*
 * Describes a resolved market-data route that maps an execution instrument to the instrument whose
 * data is used, with checks on it, request and response wrappers for resolving one, and an
 * interface for subscribing to trade-print batches by symbol id. EnsureValid and the request's
 * Validate share ValidateIdentifier, so both reject the same identifiers.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.MarketData;
using WELVORO.Core.Models;

namespace WELVORO.Core.LiveBroker;

public sealed record LiveBrokerMarketDataRoute(
    string ExecutionSymbol,
    long ExecutionConid,
    string DataSymbol,
    long DataConid,
    AssetClass AssetClass,
    string Currency,
    string Source,
    bool UsesUnderlying,
    string Provenance)
{
    public string? ExecutionSecurityType { get; init; }
    public string? DataSecurityType { get; init; }
    public decimal? PriceMagnifier { get; init; }

    /// <summary>
    /// Checks the positional fields in order and returns the same instance so a call can be
    /// chained; any failure throws InvalidDataException with one shared message, while the three
    /// optional init properties are not checked.
    /// </summary>
    public LiveBrokerMarketDataRoute EnsureValid()
    {
        ValidateIdentifier(ExecutionSymbol);
        ValidateIdentifier(DataSymbol);
        if (ExecutionConid <= 0) throw new InvalidDataException("Resolved market-data route is invalid");
        if (DataConid <= 0) throw new InvalidDataException("Resolved market-data route is invalid");
        if (!Enum.IsDefined(AssetClass)) throw new InvalidDataException("Resolved market-data route is invalid");
        // Currency must be exactly three ASCII uppercase letters, so "USD" passes but "usd" or
        // "US" fails.
        if (string.IsNullOrWhiteSpace(Currency) || Currency.Length != 3 || !Currency.All(char.IsAsciiLetterUpper))
            throw new InvalidDataException("Resolved market-data route is invalid");
        if (string.IsNullOrWhiteSpace(Source)) throw new InvalidDataException("Resolved market-data route is invalid");
        // UsesUnderlying must be true exactly when the two conids differ: execution 101 with data
        // 202 needs true, while 101 with 101 needs false.
        if (UsesUnderlying != (ExecutionConid != DataConid))
            throw new InvalidDataException("Resolved market-data route is invalid");
        if (string.IsNullOrWhiteSpace(Provenance)) throw new InvalidDataException("Resolved market-data route is invalid");
        return this;
    }

    /// <summary>
    /// Throws for null, empty or whitespace-only values, for values longer than 256 characters and
    /// for any containing a control character.
    /// </summary>
    internal static void ValidateIdentifier(string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            if (value.Length > 256 ||
                value.Any(char.IsControl))
                throw new InvalidDataException("Market-data route identifier is invalid");
        }
        else throw new InvalidDataException("Market-data route identifier is invalid");
    }
}

public sealed record LiveBrokerResolveMarketDataRouteRequest
{
    public required string ExecutionSymbol { get; init; }
    public void Validate() => LiveBrokerMarketDataRoute.ValidateIdentifier(ExecutionSymbol);
}

public sealed record LiveBrokerResolveMarketDataRouteResponse
{
    public required LiveBrokerMarketDataRoute Route { get; init; }
}

public interface ILiveBrokerTradePrintStream
{
    event EventHandler<TradePrintBatch>? TradePrintsReceived;
    Task SubscribeTradePrintsAsync(long symbolId, CancellationToken cancellationToken = default);
    Task UnsubscribeTradePrintsAsync(long symbolId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unless an implementation overrides these, there is no coverage clock and the seed-through
    /// time is the feed time itself.
    /// </summary>
    bool UsesTradeHistoryCoverageClock => false;
    DateTime GetTradeHistorySeedThroughUtc(DateTime feedTimeUtc) => feedTimeUtc;
}
