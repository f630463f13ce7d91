using System.Text.Json.Serialization;

namespace WELVORO.Screener.Models;

/// <summary>
/// Direction of the active screener sort.
/// </summary>
public enum ScreenerSortDirection
{
    /// <summary>
    /// The full words are saved, so renaming either string breaks stored sort state.
    /// </summary>
    [JsonStringEnumMemberName("ascending")]
    Ascending,

    [JsonStringEnumMemberName("descending")]
    Descending,
}
