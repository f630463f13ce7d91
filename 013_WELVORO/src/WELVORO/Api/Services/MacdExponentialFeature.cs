using WELVORO.Algorithms;

namespace WELVORO.Api.Services;

/// <summary>The MACD indicator family, named as the chart indicators name its type.</summary>
public static class MacdExponentialFeature
{
    public static readonly string Family = ChartIndicatorType.Macd.ToApiType(null);
}
