using System.Text.Json.Serialization;

namespace WELVORO.Screener.Models;

/// <summary>
/// Delivery channels for alerts.
/// </summary>
public enum AlertChannel
{
    /// <summary>Show a visual notification.</summary>
    [JsonStringEnumMemberName("visual")]
    Visual,

    /// <summary>Play an alert sound.</summary>
    [JsonStringEnumMemberName("audio")]
    Audio,

    /// <summary>Send an email.</summary>
    [JsonStringEnumMemberName("email")]
    Email,

    /// <summary>Send a Telegram notification.</summary>
    [JsonStringEnumMemberName("telegram")]
    Telegram,

    /// <summary>Post to a Discord webhook.</summary>
    [JsonStringEnumMemberName("discord")]
    Discord,
}
