
/*
 * Required, init-only settings for one currency conversion route: the instrument and symbol used,
 * its source resolution, conversion direction and the oldest acceptable quote age.
 */
namespace WELVORO.Core.Models;

public sealed class CurrencyConversionRouteConfig
{
    public required string Id { get; init; }

    public required string FromCurrency { get; init; }

    public required string ToCurrency { get; init; }

    public required string InstrumentId { get; init; }

    public required Symbol Symbol { get; init; }

    public required Timeframe SourceResolution { get; init; }

    public required CurrencyConversionDirection Direction { get; init; }

    public required TimeSpan MaxQuoteAge { get; init; }
}
