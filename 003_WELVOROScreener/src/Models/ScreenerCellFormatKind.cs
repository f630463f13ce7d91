using System.Text.Json.Serialization;

namespace WELVORO.Screener.Models;

/// <summary>
/// The kind of visual mark a <see cref="ConditionalFormat"/> renders on a screener cell:
/// <see cref="Solid"/> is a flat color tint, <see cref="Heatmap"/> a color blend driven by
/// the cell's value.
/// </summary>
public enum ScreenerCellFormatKind
{
    /// <summary>
    /// The JSON names are the persisted form; changing either makes saved conditional formats
    /// unreadable.
    /// </summary>
    [JsonStringEnumMemberName("solid")]
    Solid,

    [JsonStringEnumMemberName("heatmap")]
    Heatmap,
}
