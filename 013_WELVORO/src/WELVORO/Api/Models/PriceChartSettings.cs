namespace WELVORO.Api.Models;

public enum PriceChartType
{
    Candlestick,
    Standard,
    HeikinAshi,
    Renko
}

/// <summary>How a price chart is drawn: its type and, for Renko, the brick size.</summary>
public readonly record struct PriceChartSettings(PriceChartType ChartType, decimal? RenkoBrickSize)
{
    public static PriceChartSettings Candlestick => new(PriceChartType.Candlestick, null);

    public bool IsRenko => ChartType == PriceChartType.Renko;

    public bool IsHeikinAshi => ChartType == PriceChartType.HeikinAshi;
}
