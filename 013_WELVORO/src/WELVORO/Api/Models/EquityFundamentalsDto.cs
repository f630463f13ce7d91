namespace WELVORO.Api.Models;

/// <summary>One row of equity fundamentals for a symbol as of a date.</summary>
public sealed record EquityFundamentalsDto(
    string Symbol, string? Name,
    long? SharesOutstanding,
    decimal? MarketCap,
    DateOnly AsOf,
    string? Source);
