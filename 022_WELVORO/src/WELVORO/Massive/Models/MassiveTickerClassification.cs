/*
 * Holds one ticker's classification snapshot, meaning its market, locale, type, currency, SIC code
 * and description, plus the date it was requested for, when it was retrieved, and a source hash.
 * As a sealed record with init-only properties, it cannot change after construction and compares
 * by value across all ten properties.
 */
namespace WELVORO.Massive.Models;

public sealed record MassiveTickerClassification
{
    public string Ticker { get; init; }
    public string Market { get; init; }
    public string Locale { get; init; }
    public string Type { get; init; }
    public string CurrencyName { get; init; }
    public string SicCode { get; init; }
    public string SicDescription { get; init; }
    public DateOnly RequestedAsOf { get; init; }
    /// <summary>
    /// Record equality includes this timestamp, so two otherwise identical snapshots retrieved at
    /// different times are not equal.
    /// </summary>
    public DateTimeOffset RetrievedAtUtc { get; init; }
    public string SourceHash { get; init; }

    /// <summary>
    /// Arguments are stored as given, with no null or format checks.
    /// </summary>
    public MassiveTickerClassification(
        string Ticker,
        string Market,
        string Locale,
        string Type,
        string CurrencyName,
        string SicCode,
        string SicDescription,
        DateOnly RequestedAsOf,
        DateTimeOffset RetrievedAtUtc,
        string SourceHash)
    {
        this.Ticker = Ticker;
        this.Market = Market;
        this.Locale = Locale;
        this.Type = Type;
        this.CurrencyName = CurrencyName;
        this.SicCode = SicCode;
        this.SicDescription = SicDescription;
        this.RequestedAsOf = RequestedAsOf;
        this.RetrievedAtUtc = RetrievedAtUtc;
        this.SourceHash = SourceHash;
    }

    /// <summary>
    /// The out parameters follow the constructor's order, so positional deconstruction lines up
    /// with construction. Reordering either list silently mismatches same-typed string values at
    /// call sites.
    /// </summary>
    public void Deconstruct(
        out string Ticker,
        out string Market,
        out string Locale,
        out string Type,
        out string CurrencyName,
        out string SicCode,
        out string SicDescription,
        out DateOnly RequestedAsOf,
        out DateTimeOffset RetrievedAtUtc,
        out string SourceHash)
    {
        Ticker = this.Ticker;
        Market = this.Market;
        Locale = this.Locale;
        Type = this.Type;
        CurrencyName = this.CurrencyName;
        SicCode = this.SicCode;
        SicDescription = this.SicDescription;
        RequestedAsOf = this.RequestedAsOf;
        RetrievedAtUtc = this.RetrievedAtUtc;
        SourceHash = this.SourceHash;
    }
}
