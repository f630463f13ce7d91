using WELVORO.Core.Models;

namespace WELVORO.Api.Models;

/// <summary>
/// Only Declaration may be omitted, defaulting to null; AssetClass is the only non-nullable string.
/// </summary>
public sealed record LiveCurrencyConversionRouteRequest(
    string? HomeCurrency,
    string? MainCalculationCurrency,
    string AssetClass,
    string? QuoteCurrency,
    string? QuoteAssetClass,
    string? BaseCurrency,
    string? BaseAssetClass,
    string? BaseQuoteCurrency,
    string? BaseQuoteAssetClass,
    int DecisionCycleMillisecondsOverride,
    string? ProfileId,
    DateTime? AsOfUtc,
    CurrencyConversionRouteDeclaration? Declaration = null);
