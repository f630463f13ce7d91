using WELVORO.Core.Configuration;
using WELVORO.Core.Contracts;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace WELVORO.Api.Services.Fundamentals;

/// <summary>
/// Per-symbol fundamentals snapshot.
/// </summary>
public sealed record EquityFundamentals
{
 /// <summary>Symbol the row was fetched for.</summary>
 public string? symbol { get; init; }
 /// <summary>Snapshot month in <c>yyyy-MM</c> form.</summary>
 public string? YearMonth { get; init; }
 /// <summary>Most-recent fundamentals read as a Unix epoch (seconds since 1970-01-01 UTC).</summary>
 public long? LastUtc { get; init; }
     /// <summary>Reported shares outstanding for the snapshot month.</summary>
     public decimal? SharesOutstanding { get; init; }

 /// <summary>UTC date the snapshot was taken.</summary>
 public DateOnly CreatedDateUtc { get; init; } = DateOnly.FromDateTime(DateTime.UtcNow.Date);
}

/// <summary>
/// Fundamentals table keyed by symbol together with rehydration bookkeeping.
/// </summary>
public sealed record FundamentalsLookup
{
    /// <summary>The cache's answer for a list of tickers, in the order the service hands it on.</summary>
    public FundamentalsLookup(IReadOnlyDictionary<string, EquityFundamentals> table, IReadOnlyList<string> noData,
        IReadOnlyList<string> inFlight, IReadOnlyList<string> misses, int requestsPerMinute)
    {
        Table = table;
        PreviousRehydrateSymbols = noData;
        RefreshedRehydrateSymbols = inFlight;
        PreviousSymbolstorageRoot = misses;
        PreviousRehydrateSymbolsCount = requestsPerMinute;
    }

    /// <summary>Symbol -> latest snapshot row.</summary>
    public IReadOnlyDictionary<string, EquityFundamentals> Table { get; init; } = new Dictionary<string, EquityFundamentals>();
    /// <summary>
    /// These lists default to empty rather than null when not initialised.
    /// </summary>
    public IReadOnlyList<string> PreviousRehydrateSymbols { get; init; } = [];
    public IReadOnlyList<string> RefreshedRehydrateSymbols { get; init; } = [];
 public IReadOnlyList<string> PreviousSymbolstorageRoot { get; init; } = [];
    /// <summary>
    /// This is set independently of PreviousRehydrateSymbols, and nothing here keeps it equal to
    /// that list's count.
    /// </summary>
    public int PreviousRehydrateSymbolsCount { get; init; } = 0;
}
