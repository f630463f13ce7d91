/*
 * Picks the first timeframe for which the loader reports a full date range, trying the requested
 * one and then coarser fallbacks in order.
 */
using WELVORO.Core.Models;
using WELVORO.Data.Loading;

namespace WELVORO.Screener.Data;

/// <summary>
/// Resolves a usable <see cref="Timeframe"/> when the configured resolution has no data on disk.
/// </summary>
public static class ScreenerEffectiveResolution
{
    /// <summary>
    /// The requested value comes first. Tick or second adds Minute, then Daily. Minute adds Daily.
    /// Any other timeframe yields only itself.
    /// </summary>
    public static IEnumerable<Timeframe> Fallbacks(Timeframe requested)
    {
        yield return requested;
        if (requested.IsTick || requested.IsSecond)
        {
            yield return Timeframe.Minute;
            yield return Timeframe.Daily;
        }
        else if (requested == Timeframe.Minute)
        {
            yield return Timeframe.Daily;
        }
    }

    public static Timeframe Resolve(IDataLoader loader, Symbol symbol, Timeframe requested)
    {
        ArgumentNullException.ThrowIfNull(loader);
        ArgumentNullException.ThrowIfNull(symbol);

        foreach (var tf in Fallbacks(requested))
        {
            var (start, end) = loader.GetAvailableDateRange(symbol, tf);
            // Both bounds must be set, so a range with only one end counts as no data.
            if (start is not null && end is not null)
                return tf;
        }

        // When no candidate has data, the requested timeframe comes back unchanged instead of
        // throwing.
        return requested;
    }
}
