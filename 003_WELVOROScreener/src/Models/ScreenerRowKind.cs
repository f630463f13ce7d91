using System.Text.Json.Serialization;

namespace WELVORO.Screener.Models;

/// <summary>
/// Discriminates the row variants a screener tab can hold.
/// </summary>
public enum ScreenerRowKind
{
    /// <summary>
    /// Standard row for a symbol.
    /// </summary>
    [JsonStringEnumMemberName("data")]
    Data,

    /// <summary>
    /// Group banner row.
    /// </summary>
    [JsonStringEnumMemberName("group")]
    Group,

    /// <summary>
    /// Text row.
    /// </summary>
    [JsonStringEnumMemberName("text")]
    Text,
}
