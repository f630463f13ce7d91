using WELVORO.Core.Models;
using WELVORO.Screener.Models;

namespace WELVORO.Screener.Indicators;

/// <summary>
/// Evaluation contract for a plugin-registered indicator exposed through the screener.
/// </summary>
public interface IScreenerPluginIndicator
{
    /// <summary>
    /// One instance can expose several outputs; outputKey selects the one returned, and the result
    /// may be null.
    /// </summary>
    decimal? Compute(IReadOnlyList<Bar> bars, string outputKey);
}

/// <summary>
/// Resolves a plugin indicator for the given indicator type, parameters and row.
/// </summary>
public delegate IScreenerPluginIndicator? ScreenerPluginIndicatorFactory(
    string indicatorType,
    IReadOnlyDictionary<string, double> parameters,
    ScreenerRowSpec row);
