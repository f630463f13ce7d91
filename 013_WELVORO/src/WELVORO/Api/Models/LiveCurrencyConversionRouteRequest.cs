using WELVORO.Core.Models;

namespace WELVORO.Api.Models;

/// <summary>
/// A currency conversion route of a live session request: the declared route's fields, where the
/// route came from, when it was added, and the declaration it was added from (null when absent).
/// </summary>
public sealed record LiveCurrencyConversionRouteRequest
{
    public string Id { get; init; } = string.Empty;
    public string FromCurrency { get; init; } = string.Empty;
    public string ToCurrency { get; init; } = string.Empty;
    public string InstrumentId { get; init; } = string.Empty;
    public string Symbol { get; init; } = string.Empty;
    public string DataFeedId { get; init; } = string.Empty;
    public string? DataFeedAccountId { get; init; }
    public string SourceResolution { get; init; } = "M1";
    public string Direction { get; init; } = "Bid";
    public int MaxQuoteAgeSeconds { get; init; } = 120;
    public string? Source { get; init; }
    public DateTime? AddedAtUtc { get; init; }
    public CurrencyConversionRouteDeclaration? Declaration { get; init; }
}
