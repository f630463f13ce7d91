/*
 * Downloads historical bars for one trading pair and writes them to a local archive. It normalizes
 * the pair, looks up its numeric id and symbol details, streams trendbars for the requested UTC
 * range, and turns each one into an archive bar. It then trims the range end to a whole-bar
 * boundary, filters the bars against that cutoff, and writes them under the data folder.
 */
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersDataService : IDisposable
{
    /// <summary>
    /// Returns the number of bars written, or 0 when the range is empty or has no whole bar.
    /// </summary>
    private async Task<long> DownloadHistoryInternalAsync(string symbolText, Timeframe resolution, DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken)
    {
        BarArchive archive = new BarArchive();
        string normalizedPair = InteractiveBrokersCryptoRules.NormalizePair(symbolText);
        long? symbolId = await this.client.GetSymbolIdAsync(normalizedPair, cancellationToken).ConfigureAwait(false);
        // A missing id or one at or below zero throws before any bar request is made.
        if (!symbolId.HasValue || symbolId.Value <= 0L)
        {
            throw new InvalidOperationException(Resources.Messages.gh() + normalizedPair + Resources.Messages.cm());
        }
        ProtoOASymbol symbol = await this.client.GetSymbolDetailsAsync(symbolId.Value, cancellationToken).ConfigureAwait(false);
        if (symbol == null)
        {
            throw new InvalidOperationException(Resources.Messages.gI() + normalizedPair + Resources.Messages.cm());
        }
        (DateTime rangeStart, DateTime rangeLast) = GetUtcRange(fromUtc, toUtc, resolution);
        // One tick is added to the inclusive last instant to get an exclusive end.
        DateTime rangeEnd = rangeLast.AddTicks(1L);
        if (rangeEnd <= rangeStart)
        {
            return 0L;
        }
        // Daily uses D1 bars; every other timeframe is fetched as M1.
        ProtoOATrendbarPeriod period = resolution == Timeframe.Daily ? ProtoOATrendbarPeriod.D1 : ProtoOATrendbarPeriod.M1;
        List<CryptoArchiveBar> bars = new List<CryptoArchiveBar>();
        long rangeStartMs = new DateTimeOffset(rangeStart).ToUnixTimeMilliseconds();
        long rangeEndMs = new DateTimeOffset(rangeEnd).ToUnixTimeMilliseconds();
        await foreach (ProtoOATrendbar trendbar in this.client.GetTrendbarsAsync(symbolId.Value, period, rangeStartMs, rangeEndMs, cancellationToken).ConfigureAwait(false))
        {
            // Trendbars store Low as an absolute integer and the other prices as deltas from it,
            // so each price is Low plus its delta, scaled by the symbol's Digits.
            long low = trendbar.Low;
            bars.Add(new CryptoArchiveBar(
                trendbar.UtcTimestampInMinutes * 60000L,
                ConvertPrice(low + (long)trendbar.DeltaOpen, symbol.Digits),
                ConvertPrice(low + (long)trendbar.DeltaHigh, symbol.Digits),
                ConvertPrice(low, symbol.Digits),
                ConvertPrice(low + (long)trendbar.DeltaClose, symbol.Digits),
                CryptoQuantityEncoding.Decode(trendbar.Volume)));
        }
        archive.OffsetMs = resolution == Timeframe.Daily ? 86400000L : 60000L;
        long endMs = new DateTimeOffset(rangeEnd).ToUnixTimeMilliseconds();
        // Floors the end to a bar boundary, e.g. end 150,000 ms with 60,000 ms bars gives cutoff
        // 120,000.
        archive.CutoffMs = endMs - endMs % archive.OffsetMs;
        // If the cutoff is at or before the start, the fetched bars are dropped and nothing is
        // written.
        if (archive.CutoffMs <= new DateTimeOffset(rangeStart).ToUnixTimeMilliseconds())
        {
            return 0L;
        }
        List<CryptoArchiveBar> filteredBars = bars.Where(archive.IsOpenedBeforeCutoff).ToList();
        DateTime archiveEnd = DateTimeOffset.FromUnixTimeMilliseconds(archive.CutoffMs).UtcDateTime;
        // The cutoff minus one tick is passed as the inclusive archive end.
        await CryptoTradeBarArchiveWriter.WriteAsync(this.dataFolder, Resources.Messages.r(), normalizedPair, resolution, filteredBars, rangeStart, archiveEnd.AddTicks(-1L), cancellationToken).ConfigureAwait(false);
        return filteredBars.Count;
    }
}
