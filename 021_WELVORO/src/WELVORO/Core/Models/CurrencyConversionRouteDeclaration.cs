namespace WELVORO.Core.Models;

/// <summary>
/// Declares a discovered instrument that can supply an in-memory currency
/// conversion rate. Declarations are staged in non-live risk runs until a
/// dedicated conversion-reference contract governs persisted/public source
/// series.
/// </summary>
public sealed record CurrencyConversionRouteDeclaration
{
    /// <summary>Stable operator-assigned route identifier, unique in a run.</summary>
    public required string Id { get; init; }

    /// <summary>Uppercase three-letter source currency code.</summary>
    public required string FromCurrency { get; init; }

    /// <summary>Uppercase three-letter target currency code.</summary>
    public required string ToCurrency { get; init; }

    /// <summary>
    /// Selected source instrument ID, which includes the selected execution
    /// account as a fail-closed compatibility scope until aliasing exists.
    /// </summary>
    public required string InstrumentId { get; init; }

    /// <summary>Requested market symbol on the selected data feed.</summary>
    public required string Symbol { get; init; }

    /// <summary>Selected data feed instance ID.</summary>
    public required string DataFeedId { get; init; }

    /// <summary>
    /// Optional selected data-feed account. Null keeps the historical
    /// same-as-execution compatibility behavior.
    /// </summary>
    public string? DataFeedAccountId { get; init; }

    /// <summary>Requested VBAMM resolution string, such as <c>M1</c>.</summary>
    public string SourceResolution { get; init; } = "M1";

    /// <summary>
    /// Conversion direction. <c>Bid</c> emits the source bar Low price;
    /// <c>Ask</c> emits the source bar High price; <c>Mid</c> emits their
    /// average. The source/target currency pair supplies the semantic side.
    /// </summary>
    public string Direction { get; init; } = "Bid";

    /// <summary>
    /// Maximum MT5 bar age accepted for a parseable rate. Bar timestamps are
    /// treated as UTC epoch seconds. The engine re-normalizes invalid or
    /// out-of-range values to 120 seconds.
    /// </summary>
    public int MaxQuoteAgeSeconds { get; init; } = 120;
}
