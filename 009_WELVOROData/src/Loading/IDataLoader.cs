/*
 * Interface that streams daily, second and minute bars and ticks for one symbol over a date range,
 * and answers availability queries per timeframe. Two members have default bodies, so implementers
 * only need the abstract loaders. The defaults route back through this same instance, so an
 * implementer's own loaders still supply the data.
 */
using WELVORO.Core.Models;

namespace WELVORO.Data.Loading;

public interface IDataLoader
{
    IAsyncEnumerable<Bar> LoadDailyBarsAsync(Symbol symbol, DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default);
    IAsyncEnumerable<Bar> LoadSecondBarsAsync(Symbol symbol, DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default);
    IAsyncEnumerable<Bar> LoadMinuteBarsAsync(Symbol symbol, DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default);
    IAsyncEnumerable<Tick> LoadTicksAsync(Symbol symbol, DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default);
    bool HasData(Symbol symbol, Timeframe timeframe, DateTime date);
    (DateTime? Start, DateTime? End) GetAvailableDateRange(Symbol symbol, Timeframe timeframe);

    /// <summary>
    /// Default body passes this loader, not a copy, to SourceBarResolution.LoadStandard; overriding
    /// skips that routing entirely.
    /// </summary>
    IAsyncEnumerable<Bar> LoadSourceBarsAsync(
        Symbol symbol,
        Timeframe sourceTimeframe,
        DateTime startDate,
        DateTime endDate,
        CancellationToken cancellationToken = default)
    {
        return SourceBarResolution.LoadStandard(
            this,
            symbol,
            sourceTimeframe,
            startDate,
            endDate,
            cancellationToken);
    }

    /// <summary>
    /// Default simply forwards to LoadTicksAsync; an implementer can override to supply a separate
    /// tick stream for consolidation.
    /// </summary>
    IAsyncEnumerable<Tick> LoadTicksForBarConsolidationAsync(
        Symbol symbol,
        DateTime startDate,
        DateTime endDate,
        CancellationToken cancellationToken = default)
    {
        return LoadTicksAsync(symbol, startDate, endDate, cancellationToken);
    }
}
