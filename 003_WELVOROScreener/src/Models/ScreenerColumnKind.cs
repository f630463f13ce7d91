using System.Text.Json.Serialization;

namespace WELVORO.Screener.Models;

/// <summary>
/// The kind of data a screener column resolves per row.
/// </summary>
public enum ScreenerColumnKind
{
    /// <summary>
    /// A quote field of the row's symbol.
    /// </summary>
    [JsonStringEnumMemberName("quote")]
    Quote,

    /// <summary>
    /// An output of an indicator.
    /// </summary>
    [JsonStringEnumMemberName("indicator")]
    Indicator,

    /// <summary>
    /// A close-price micro-chart over recent bars.
    /// </summary>
    [JsonStringEnumMemberName("sparkline")]
    Sparkline,

    /// <summary>
    /// A metric derived from other columns.
    /// </summary>
    [JsonStringEnumMemberName("computed")]
    Computed,

    /// <summary>
    /// User-defined text.
    /// </summary>
    [JsonStringEnumMemberName("label")]
    Label,

    [JsonStringEnumMemberName("ctrader")]
    Ctrader,

    [JsonStringEnumMemberName("fundamental")]
    Fundamental,
}
