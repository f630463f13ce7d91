/*
 * Builds engine SymbolProperties for futures, either from a full contract spec or from a catalog
 * product plus a symbol string. Both builders fix volume rules to whole contracts (minimum 1, step
 * 1, capped at DefaultMaxContracts) and derive the pip position from the tick size.
 * TryCreateFromCatalog resolves the product through FuturesProductCatalog, then hands it to
 * FromProduct. That path parses the symbol with FuturesSymbology to fill contract month and
 * expiration, leaving both null for continuous or unparseable symbols.
 */
using WELVORO.Core.Models;

namespace WELVORO.Core.Futures;

/// <summary>
/// Maps futures metadata onto <see cref="SymbolProperties"/>.
/// </summary>
public static class FuturesSymbolProperties
{
    /// <summary>
    /// Default order cap in contracts.
    /// </summary>
    public const decimal DefaultMaxContracts = 10_000m;

    /// <summary>
    /// Copies the spec's contract data directly, but looks up the trading-hours id from the catalog
    /// by root, and falls back to the symbol when the spec has no description.
    /// </summary>
    public static SymbolProperties FromContractSpec(FuturesContractSpec spec, string market)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentException.ThrowIfNullOrWhiteSpace(market);

        return new SymbolProperties
        {
            Market = market,
            Symbol = spec.Symbol,
            SecurityType = SecurityType.Future,
            Description = spec.Description ?? spec.Symbol,
            QuoteCurrency = spec.Currency,
            ContractMultiplier = spec.PointValue,
            MinimumPriceVariation = spec.TickSize,
            LotSize = 1m,
            PipPosition = FuturesProductCatalog.PipPositionForTick(spec.TickSize),
            Digits = spec.PriceDigits,
            MinVolume = 1m,
            VolumeStepLots = 1m,
            MaxVolume = DefaultMaxContracts,
            StepVolume = 1m,
            TradingHoursDefinitionId = FuturesProductCatalog.GetTradingHoursId(spec.Root),
            Exchange = spec.Exchange,
            RootSymbol = spec.Root,
            ContractMonth = spec.ContractMonth,
            ExpirationDate = spec.ExpirationDate,
            TickValue = spec.TickValue,
            SettlementMethod = spec.SettlementMethod,
        };
    }

    /// <summary>
    /// Builds properties for a symbol of a known futures product.
    /// </summary>
    public static SymbolProperties FromProduct(
        FuturesProduct product,
        string symbol,
        string market,
        DateOnly referenceDate)
    {
        ArgumentNullException.ThrowIfNull(product);
        ArgumentException.ThrowIfNullOrWhiteSpace(symbol);
        ArgumentException.ThrowIfNullOrWhiteSpace(market);

        // The stored Symbol is this normalized form, so " gcz25 " becomes "GCZ25".
        string upper = symbol.Trim().ToUpperInvariant();
        int? contractMonth = null;
        DateOnly? expirationDate = null;

        // Continuous symbols are checked first and never parsed. A symbol that fails to parse is
        // not an error; contract month and expiration simply stay null.
        if (!FuturesSymbology.IsContinuousSymbol(upper)
            && FuturesSymbology.TryParse(upper, referenceDate, out FuturesSymbolParts? parts))
        {
            // ContractMonth is Year * 100 + Month, so GCZ25 gives 2025 * 100 + 12 = 202512.
            contractMonth = parts.Value.ContractMonth;
            // The expiration is an estimate derived from the product and the parsed year and
            // month, not a value read from the symbol.
            expirationDate = FuturesProductCatalog.EstimateExpirationDate(
                product,
                parts.Value.Year,
                parts.Value.Month);
        }

        // Only the description marks a continuous symbol, for example "Gold" becomes "Gold
        // (continuous)".
        string description = FuturesSymbology.IsContinuousSymbol(upper)
            ? product.Description + " (continuous)"
            : product.Description;

        return new SymbolProperties
        {
            Market = market,
            Symbol = upper,
            SecurityType = SecurityType.Future,
            Description = description,
            QuoteCurrency = product.Currency,
            ContractMultiplier = product.PointValue,
            MinimumPriceVariation = product.TickSize,
            LotSize = 1m,
            PipPosition = FuturesProductCatalog.PipPositionForTick(product.TickSize),
            Digits = product.PriceDigits,
            MinVolume = 1m,
            VolumeStepLots = 1m,
            MaxVolume = DefaultMaxContracts,
            StepVolume = 1m,
            TradingHoursDefinitionId = product.TradingHoursId,
            Exchange = product.Exchange,
            RootSymbol = product.Root,
            ContractMonth = contractMonth,
            ExpirationDate = expirationDate,
            TickValue = product.TickValue,
        };
    }

    /// <summary>
    /// Resolves a tradable futures symbol into engine properties using the default catalog.
    /// </summary>
    public static bool TryCreateFromCatalog(
        string symbol,
        string market,
        DateOnly referenceDate,
        out SymbolProperties? properties)
    {
        properties = null;
        // On failure, properties stays null. The second resolver output is discarded.
        if (!FuturesProductCatalog.TryResolveSymbol(symbol, referenceDate, out FuturesProduct? product, out _))
            return false;

        // Passes the caller's raw symbol; FromProduct does its own trimming, uppercasing and
        // argument checks, so a blank market throws here rather than returning false.
        properties = FromProduct(product!, symbol, market, referenceDate);
        return true;
    }
}
