using System.Text.Json.Serialization;

namespace WELVORO.Screener.Models;

/// <summary>
/// Comparator used by a screener condition when comparing a resolved column value against
/// a constant or another column value.
/// </summary>
public enum ScreenerComparator
{
    /// <summary>Strict greater-than.</summary>
    [JsonStringEnumMemberName("greaterThan")]
    GreaterThan,

    /// <summary>Greater-than-or-equal.</summary>
    [JsonStringEnumMemberName("greaterOrEqual")]
    GreaterOrEqual,

    /// <summary>Strict less-than.</summary>
    [JsonStringEnumMemberName("lessThan")]
    LessThan,

    /// <summary>Less-than-or-equal.</summary>
    [JsonStringEnumMemberName("lessOrEqual")]
    LessOrEqual,

    /// <summary>Equal.</summary>
    [JsonStringEnumMemberName("equal")]
    Equal,

    /// <summary>Not equal.</summary>
    [JsonStringEnumMemberName("notEqual")]
    NotEqual,

    /// <summary>
    /// Crosses above the compared value.
    /// </summary>
    [JsonStringEnumMemberName("crossesAbove")]
    CrossesAbove,

    /// <summary>
    /// Crosses below the compared value.
    /// </summary>
    [JsonStringEnumMemberName("crossesBelow")]
    CrossesBelow,
}
