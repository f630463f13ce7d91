/*
 * Gives each quote field a fixed JSON name, so a column's chosen field is stored and read back by
 * that string rather than by its C# name or number.
 */
using System.Text.Json.Serialization;

namespace WELVORO.Screener.Models;

/// <summary>
/// The quote fields a screener column can show for a row's symbol.
/// </summary>
public enum ScreenerQuoteField
{
    [JsonStringEnumMemberName("open")]
    Open,

    [JsonStringEnumMemberName("high")]
    High,

    [JsonStringEnumMemberName("low")]
    Low,

    [JsonStringEnumMemberName("close")]
    Close,

    [JsonStringEnumMemberName("volume")]
    Volume,

    [JsonStringEnumMemberName("bid")]
    Bid,

    [JsonStringEnumMemberName("ask")]
    Ask,

    [JsonStringEnumMemberName("last")]
    Last,

    [JsonStringEnumMemberName("change")]
    Change,

    /// <summary>
    /// Multi-word names such as this one and previousClose are written in camelCase, like the other
    /// screener enums.
    /// </summary>
    [JsonStringEnumMemberName("changePercent")]
    ChangePercent,

    [JsonStringEnumMemberName("spread")]
    Spread,

    [JsonStringEnumMemberName("previousClose")]
    PreviousClose,

    [JsonStringEnumMemberName("time")]
    Time,
}
