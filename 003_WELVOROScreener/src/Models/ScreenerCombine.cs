using System.Text.Json.Serialization;

namespace WELVORO.Screener.Models;

/// <summary>
/// How multiple screener conditions are combined. <see cref="And"/> requires every child to be
/// true; <see cref="Or"/> requires at least one child to be true.
/// </summary>
public enum ScreenerCombine
{
    /// <summary>
    /// Saved as "and" or "or"; renaming either string breaks stored screener conditions.
    /// </summary>
    [JsonStringEnumMemberName("and")]
    And,

    [JsonStringEnumMemberName("or")]
    Or,
}
