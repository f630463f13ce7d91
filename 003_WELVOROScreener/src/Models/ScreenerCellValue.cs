using System.Text.Json.Serialization;

namespace WELVORO.Screener.Models;

/// <summary>
/// Typed value used when emitting a screener row-cell update.
/// </summary>
public sealed record ScreenerCellValue
{
    /// <summary>
    /// Runtime row identifier that owns this cell update.
    /// </summary>
    public required string RowId { get; init; }

    /// <summary>
    /// Column identifier that receives the update.
    /// </summary>
    public required string ColumnId { get; init; }

    /// <summary>
    /// Raw numeric value when available (for sorting, thresholds, and sparklines).
    /// </summary>
    public double? Raw { get; init; }

    /// <summary>
    /// Display-formatted text value for UI rendering.
    /// </summary>
    public string Text { get; init; }

    /// <summary>
    /// Optional directional flash cue (<see cref="ScreenerFlashDirection.Up"/> or <see cref="ScreenerFlashDirection.Down"/>).
    /// </summary>
    public ScreenerFlashDirection Flash { get; init; }

    /// <summary>
    /// Optional semantic color key resolved by the UI formatting layer.
    /// </summary>
    public string FormatColor { get; init; }

    /// <summary>
    /// Optional explicit text color token for this cell.
    /// </summary>
    public string TextColor { get; init; }

    /// <summary>
    /// Optional single sparkline sample used for incremental append mode.
    /// </summary>
    public double? SparklinePoint { get; init; }

    /// <summary>
    /// When true, <see cref="SparklinePoint"/> should be appended to existing history instead of replacing it.
    /// </summary>
    public bool SparklineAppend { get; init; }

    /// <summary>
    /// Monotonically increasing sparkline sequence number.
    /// </summary>
    public long SparklineSequence { get; init; }

    /// <summary>
    /// Optional full sparkline history snapshot for replace mode.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<double>? SparklineHistory { get; init; }
}
