/*
 * Holds one ticker's descriptive details as an immutable record with value-based equality.
 */
namespace WELVORO.Massive.Models;

/// <summary>
/// The last three share and market-cap values default to null, so callers may omit them.
/// </summary>
public sealed record MassiveTickerDetails(
    string Ticker,
    string Name,
    string Market,
    string Locale,
    string PrimaryExchange,
    string Type,
    bool Active,
    string CurrencyName,
    string Description,
    DateTime? ListDateUtc,
    int? RoundLot,
    long? WeightedSharesOutstanding = null,
    long? ShareClassSharesOutstanding = null,
    decimal? MarketCap = null);
