using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>The chart type a candidate chart is asked for.</summary>
public static class OptimizationChartType
{
    /// <summary>Blank gives candles; otherwise Candlestick, HeikinAshi or Renko by name, ignoring case; any other name is refused.</summary>
    public static PriceChartType Parse(string? text) =>
        string.IsNullOrWhiteSpace(text) ? PriceChartType.Candlestick
        : PriceChartProjector.TryParseChartType(text, out var chartType) ? chartType
        : throw new ArgumentException("chartType must be Candlestick, HeikinAshi, or Renko.", "chartType");
}
