using System.Text.Json.Serialization;

namespace WELVORO.Screener.Models;

/// <summary>
/// Controls when a screener row re-evaluates its conditions and alerts.
/// </summary>
public enum ScreenerRefreshMode
{
    /// <summary>
    /// Chooses between <see cref="Live"/> and <see cref="Replay"/> from the session.
    /// </summary>
    [JsonStringEnumMemberName("auto")]
    Auto,

    /// <summary>
    /// Live session behaviour.
    /// </summary>
    [JsonStringEnumMemberName("live")]
    Live,

    /// <summary>
    /// Replay session behaviour.
    /// </summary>
    [JsonStringEnumMemberName("replay")]
    Replay,
}
