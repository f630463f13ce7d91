/*
 * Loads minute bars for futures contract pairs around roll points that no other price source
 * settles. Each pair of consecutive roll schedule entries is skipped if it lacks an active-until
 * time or minute data, if both contracts already have bars, if a frozen offset matches, or if
 * daily bars price it. Otherwise both contracts' minute bars are read from the session start to a
 * shared cutoff. The bars are merged per ticker in timestamp order and written into barsBySymbol
 * at the end.
 */
using WELVORO.Core.Futures;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;

namespace WELVORO.Data.Futures;

public sealed partial class FuturesContinuousContractService
{
    private async Task LoadRuntimeBarsAsync(IReadOnlyList<ContractEntry> contracts, FuturesRollSchedule rollSchedule, Dictionary<string, IReadOnlyList<Bar>> barsBySymbol, IReadOnlyList<FuturesFrozenRollOffset> frozenOffsets, IReadOnlyDictionary<string, IReadOnlyList<Bar>> dailyBars, CancellationToken ct)
    {
        var contractsBySymbol = contracts.Where(DelegateCache.Instance.HasMinuteData).ToDictionary(DelegateCache.Instance.GetSymbolTicker, StringComparer.OrdinalIgnoreCase);
        var seriesByTicker = new Dictionary<string, SortedDictionary<DateTime, Bar>>(StringComparer.OrdinalIgnoreCase);
        // Each entry is paired with its successor, so a schedule with fewer than two entries loads
        // nothing.
        for (var i = 0; i + 1 < rollSchedule.Entries.Count; i++)
        {
            var frame = new ContractFrame();
            frame.FromEntry = rollSchedule.Entries[i];
            frame.ToEntry = rollSchedule.Entries[i + 1];
            var activeUntilUtc = frame.FromEntry.ActiveUntilUtc;
            if (!activeUntilUtc.HasValue) continue;
            frame.AsOfUtc = activeUntilUtc.GetValueOrDefault();
            if (!contractsBySymbol.TryGetValue(frame.FromEntry.Symbol, out var fromContract) || !contractsBySymbol.TryGetValue(frame.ToEntry.Symbol, out var toContract)) continue;
            // The pair is skipped only when both sides already have bars; a single loaded side is
            // skipped per symbol below.
            if (barsBySymbol.ContainsKey(frame.FromEntry.Symbol) && barsBySymbol.ContainsKey(frame.ToEntry.Symbol)) continue;
            if (frozenOffsets.Any(frame.MatchesContractPair)) continue;
            var dailyPrices = FuturesRollOffsets.TryPrice(frame.AsOfUtc, dailyBars.GetValueOrDefault(frame.FromEntry.Symbol), dailyBars.GetValueOrDefault(frame.ToEntry.Symbol), null, null);
            // When the daily bars price the roll, minute bars are not read for it.
            if (dailyPrices is not null && dailyPrices.Source == FuturesRollOffsetSource.Daily) continue;

            var sessionStartUtc = CmeGlobexSession.GetSessionStartUtc(FuturesRollOffsets.PricingTradingDate(frame.AsOfUtc));
            var fromSource = ResolveMinuteSource(fromContract.Symbol, sessionStartUtc, frame.AsOfUtc);
            var toSource = ResolveMinuteSource(toContract.Symbol, sessionStartUtc, frame.AsOfUtc);
            if (!fromSource.HasValue || !toSource.HasValue) continue;
            // The cutoff is the earlier of the two sources' fourth values, so both contracts are
            // read up to a common point.
            var cutoffUtc = fromSource.Value.Item4 < toSource.Value.Item4 ? fromSource.Value.Item4 : toSource.Value.Item4;
            var pairs = new[] { (fromContract.Symbol, fromSource.Value), (toContract.Symbol, toSource.Value) };
            foreach (var (symbol, source) in pairs)
            {
                if (barsBySymbol.ContainsKey(symbol.Ticker)) continue;
                if (!seriesByTicker.TryGetValue(symbol.Ticker, out var dict))
                    seriesByTicker[symbol.Ticker] = dict = new SortedDictionary<DateTime, Bar>();
                // The read end is the later of this source's third value and the cutoff, and never
                // earlier than AsOfUtc; a null third value falls back to the cutoff.
                var to = source.Item3 > cutoffUtc ? source.Item3.Value : cutoffUtc;
                if (to < frame.AsOfUtc)
                    to = frame.AsOfUtc;
                // Keying by timestamp means overlapping reads for the same ticker across frames
                // overwrite rather than duplicate bars.
                foreach (var bar in await ReadSourceBarsAsync(symbol, source.Item1, Timeframe.Minute, ct, source.Item2, to).ConfigureAwait(false))
                    dict[bar.Timestamp] = bar;
            }
        }

        // barsBySymbol is only updated here, so checks inside the loop see just the bars present
        // beforehand.
        foreach (var (ticker, series) in seriesByTicker)
            barsBySymbol[ticker] = series.Values.ToArray();
    }
    /// <summary>Reads normalized source bars; a missing file yields no bars.</summary>
    private static async Task<IReadOnlyList<Bar>> ReadSourceBarsAsync(WELVORO.Core.Models.Symbol symbol, string path, Timeframe timeframe, CancellationToken ct, DateTime? from, DateTime? to)
    {
        if (!File.Exists(path)) return Array.Empty<Bar>();
        var bars = new List<Bar>();
        // Null bounds widen to EarliestBarDate and LatestBarDate, and bars are read in UTC.
        await foreach (var b in BinaryBarReader.ReadSourceBarsAsync(symbol, path, timeframe, from ?? EarliestBarDate, to ?? LatestBarDate, System.TimeZoneInfo.Utc, null, ct))
            bars.Add(b);
        return bars;
    }
}
