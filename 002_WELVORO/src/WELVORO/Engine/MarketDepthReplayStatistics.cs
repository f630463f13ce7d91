using WELVORO.Core.Models;

namespace WELVORO.Engine;

/// <summary>
/// Summarizes the typed result of one recorded market-depth replay.
/// </summary>
public sealed record MarketDepthReplayStatistics
{
    /// <summary>
    /// Gets the replayed canonical symbol.
    /// </summary>
    public required Symbol Symbol { get; init; }

    /// <summary>
    /// Gets the replayed instrument identifier.
    /// </summary>
    public required string InstrumentId { get; init; }

    /// <summary>
    /// Gets the recording source label.
    /// </summary>
    public required string SourceLabel { get; init; }

    /// <summary>
    /// Gets the number of books delivered to the engine.
    /// </summary>
    public long BooksDelivered { get; init; }

    /// <summary>
    /// Gets the first delivered book timestamp, when one exists.
    /// </summary>
    public DateTime? FirstBookUtc { get; init; }

    /// <summary>
    /// Gets the last delivered book timestamp, when one exists.
    /// </summary>
    public DateTime? LastBookUtc { get; init; }

    /// <summary>
    /// Gets the replay warnings preserved as typed diagnostics.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = [];
}
