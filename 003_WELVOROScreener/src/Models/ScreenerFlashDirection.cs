using System.Text.Json.Serialization;

namespace WELVORO.Screener.Models;

/// <summary>
/// Direction of the cell-update flash on a screener row.
/// </summary>
public enum ScreenerFlashDirection
{
    /// <summary>
    /// No flash.
    /// </summary>
    [JsonStringEnumMemberName("none")]
    None,

    /// <summary>
    /// Flash for an upward move.
    /// </summary>
    [JsonStringEnumMemberName("up")]
    Up,

    /// <summary>
    /// Flash for a downward move.
    /// </summary>
    [JsonStringEnumMemberName("down")]
    Down,
}
