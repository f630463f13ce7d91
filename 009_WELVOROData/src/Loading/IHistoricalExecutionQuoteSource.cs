using WELVORO.Core.Models;

namespace WELVORO.Data.Loading;

/// <summary>
///     Source of historical execution quotes that carries a provenance identity.
/// </summary>
public interface IHistoricalExecutionQuoteSource
{
    string ProvenanceIdentity { get; }

    IAsyncEnumerable<HistoricalExecutionQuote> LoadQuotesAsync(
        Symbol symbol,
        DateTime startUtc,
        DateTime endUtc,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the coverage windows whose cache files produced quotes during the most recent load.
    /// Sources that do not retain per-window audit metadata return an empty list.
    /// </summary>
    IReadOnlyList<HistoricalQuoteWindowAudit> GetConsumedWindows()
    {
        // Implementers that do not override this inherit the empty result, so an empty list cannot
        // distinguish a source without audit data from a load that consumed no windows.
        return [];
    }
}

/// <summary>
///     Per-window coverage audit entry: binds a symbol and time window to the cache file that served it.
/// </summary>
public sealed record HistoricalQuoteWindowAudit
{
    /// <summary>
    /// Optional members start empty rather than null. An object initializer may still replace them,
    /// and every required member must be set there.
    /// </summary>
    public HistoricalQuoteWindowAudit()
    {
        this.Provider = string.Empty;
        this.Feed = string.Empty;
        this.SourcePolicy = string.Empty;
        this.RawPageSha256s = Array.Empty<string>();
    }

    public required string Symbol { get; init; }

    public required DateTime StartUtc { get; init; }

    public required DateTime EndUtc { get; init; }

    public required string CacheFile { get; init; }

    public required string Sha256 { get; init; }

    public required long Records { get; init; }

    public string Provider { get; init; }

    public string Feed { get; init; }

    public string SourcePolicy { get; init; }

    public IReadOnlyList<string> RawPageSha256s { get; init; }
}
