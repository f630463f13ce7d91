using System.Text.Json.Serialization;

namespace WELVORO.Screener.Models;

/// <summary>
/// Selects whether a <see cref="ConditionalFormat"/> tints only its target cell
/// (<see cref="Cell"/>) or its whole row (<see cref="Row"/>).
/// </summary>
public enum ConditionalFormatScope
{
    /// <summary>
    /// These strings are the saved JSON form, so renaming one breaks stored formats.
    /// </summary>
    [JsonStringEnumMemberName("cell")]
    Cell,

    [JsonStringEnumMemberName("row")]
    Row,
}
