/*
 * Translates a Binance download resolution into a URL, a parameter name and the matching core
 * timeframe, with both text values read from the string table.
 */
using Resources;

namespace App.Serialization;

internal static class ResolutionMapping
{
    /// <summary>
    /// Any resolution other than second, minute or daily throws an ArgumentException.
    /// </summary>
    public static (string Url, string ParamName, WELVORO.Core.Models.Timeframe Timeframe) MapResolution(WELVORO.Binance.BinanceDownloadResolution i) => i switch { WELVORO.Binance.BinanceDownloadResolution.Second => (StringTable.ResourceText134(), StringTable.ResourceText135(), WELVORO.Core.Models.Timeframe.Second), WELVORO.Binance.BinanceDownloadResolution.Minute => (StringTable.ResourceText136(), StringTable.ResourceText137(), WELVORO.Core.Models.Timeframe.Minute), WELVORO.Binance.BinanceDownloadResolution.Daily => (StringTable.ResourceText138(), StringTable.ResourceText139(), WELVORO.Core.Models.Timeframe.Daily), _ => throw new ArgumentException(StringTable.ResourceText140()), };
}
