using WELVORO.Core.Models;
using WELVORO.Data.Loading;

namespace WELVORO.InteractiveBrokers;

/// <summary>
/// Merges downloaded history bars into an AMMB bar archive: the given archive path, or
/// provider/D1|M1/ticker.csv under the data folder. Daily bars come through ImportBarsAsync,
/// minute bars through the other two.
/// </summary>
internal sealed class HistoricalBarImporter(string dataFolder, string provider, string? archivePath)
{
    public string BuildPartitionKey(Symbol instrument, Timeframe resolution) =>
        $"{provider}|{instrument.AssetClass}|{instrument.Ticker.ToUpperInvariant()}|{resolution}";

    public Task ImportBarsAsync(Symbol instrument, IReadOnlyList<InteractiveBrokersDataService.HistoryBar> bars,
        CancellationToken cancellationToken) => ImportAsync(instrument, Timeframe.Daily, bars, 0m, cancellationToken);

    /// <summary>Refuses the whole batch when one bar's prices are not a consistent OHLC.</summary>
    public Task ImportBarsAfterCheckAsync(Symbol instrument, IReadOnlyList<InteractiveBrokersDataService.HistoryBar> bars,
        CancellationToken cancellationToken)
    {
        foreach (var bar in bars)
            if (bar.Low <= 0m || bar.Low > Math.Min(bar.Open, bar.Close) || bar.High < Math.Max(bar.Open, bar.Close) || bar.Volume < 0)
                throw new InvalidDataException($"IB history bar at {bar.TimestampUtc:o} for {instrument.Ticker} is not a valid OHLCV bar.");
        return ImportAsync(instrument, Timeframe.Minute, bars, 0m, cancellationToken);
    }

    /// <summary>Adds priceAdjustment to every price before the bars are merged.</summary>
    public Task ImportBarsForSymbolAsync(Symbol instrument, IReadOnlyList<InteractiveBrokersDataService.HistoryBar> bars,
        decimal priceAdjustment, CancellationToken cancellationToken) =>
        ImportAsync(instrument, Timeframe.Minute, bars, priceAdjustment, cancellationToken);

    private Task ImportAsync(Symbol instrument, Timeframe resolution,
        IReadOnlyList<InteractiveBrokersDataService.HistoryBar> bars, decimal priceAdjustment, CancellationToken cancellationToken)
    {
        string path = archivePath ?? Path.Combine(dataFolder, provider, resolution == Timeframe.Daily ? "D1" : "M1",
            instrument.Ticker.ToLowerInvariant() + ".csv");
        return CryptoDataPaths.MergeArchiveBarsAsync(path, instrument, resolution, bars.Select(bar => new CryptoArchiveBar(
            new DateTimeOffset(bar.TimestampUtc).ToUnixTimeMilliseconds(), bar.Open + priceAdjustment,
            bar.High + priceAdjustment, bar.Low + priceAdjustment, bar.Close + priceAdjustment, bar.Volume)), cancellationToken);
    }
}
