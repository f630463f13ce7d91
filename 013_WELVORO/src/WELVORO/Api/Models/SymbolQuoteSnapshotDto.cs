namespace WELVORO.Api.Models;

/// <summary>
/// The latest quote of a symbol.
/// </summary>
public sealed class SymbolQuoteSnapshotDto
{
    public decimal? Bid { get; init; }
    public decimal? Ask { get; init; }
    public decimal? Last { get; init; }
    public decimal? Spread { get; init; }
    public DateTime? TimestampUtc { get; init; }
    public string? Source { get; init; }
    public bool IsLive { get; init; }
}
