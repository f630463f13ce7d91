/*
 * Saves daily bars and quote or trade lists to binary files. SaveDailyBarsAsync sorts and
 * validates the incoming bars, then holds the handle from OpenSourceAsync while it builds a
 * day-keyed map, lays the new bars over it, serializes the rows and rewrites the bucket. The two
 * private helpers pass a writer method to AmmbAtomicFileWriter.WriteAsync, and WriteQuotesAsync
 * returns the writer's record count.
 */
using WELVORO.Core.MarketData;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Engine.Native;
using Microsoft.Extensions.Logging;
using Resources;

namespace Orders;

internal sealed partial class AlpacaQuoteArchive
{
    //--------------------------------------------------------------------------
    // Validates the bars, merges them by day into the symbol's bucket and
    // rewrites the bucket while holding its lock.
    internal async Task SaveDailyBarsAsync(string symbol, AssetClass assetClass, IEnumerable<Bar> bars, CancellationToken ct)
    {
        PrimaryBlockSerializer serializer = new();
        // ToList keeps the bars so validation and merging go through the same sorted sequence.
        List<Bar> orderedBars = bars.OrderBy(static bar => bar.TimestampUtc).ToList();
        foreach (Bar bar in orderedBars)
            ProviderMarketDataValidation.RequireValidBar(Messages.ProviderName(), bar.TimestampUtc, bar.Open, bar.High, bar.Low, bar.Close, bar.Volume);
        string bucketDirectory = Path.Combine(dataFolder, GetAssetClassLabel(assetClass), tickMarketFolder, Messages.BinaryBucketFolderName());
        Directory.CreateDirectory(bucketDirectory);
        string target = Path.Combine(bucketDirectory, $"{symbol.ToLowerInvariant()}{Messages.BinaryBucketExtension()}");
        using IDisposable handle = await OpenSourceAsync(target, ct).ConfigureAwait(false);

        // One row per day, kept in ascending date order by the integer key.
        SortedDictionary<int, QuoteBar> rows = new();
        if (File.Exists(target))
        {
            EnsureSymbolModeMarker(target);
            // This runs before the new bars are added, so any row it puts in the map is replaced
            // by a new bar for the same day.
            await WriteBarsByDateAsync(target, rawBarDataBasis, rows, ct).ConfigureAwait(false);
        }
        foreach (Bar bar in orderedBars)
        {
            DateTime utc = DateTime.SpecifyKind(bar.TimestampUtc.Date, DateTimeKind.Utc);
            // For example, 5 March 2024 gives 2024*10000 + 3*100 + 5 = 20240305.
            int dayKey = utc.Year * 10000 + utc.Month * 100 + utc.Day;
            // The bars are sorted, so the latest bar for a day wins.
            rows[dayKey] = new QuoteBar(dayKey, 0, bar.Open, bar.High, bar.Low, bar.Close, bar.Volume);
        }
        serializer.BlockIndex = CountEncodedPrices(rows.Values);
        serializer.Compressed = ValidateBars(rows.Values, serializer.BlockIndex);
        List<byte[]> records = rows.Values.Select(serializer.Serialize).ToList();
        await WriteSymbolModeMarkerAsync(target, ct).ConfigureAwait(false);
        // The divisor is 10 to the power BlockIndex, so 4 gives 10000; the checked cast throws
        // OverflowException if the value does not fit in a uint.
        await WriteFileAsync(target, records, checked((uint)Math.Pow(10d, serializer.BlockIndex)), Messages.BinaryBucketFormatTag(), serializer.Compressed ? (byte)6 : (byte)0, (byte)1, ct).ConfigureAwait(false);
        logger?.LogDebug(Messages.BinaryBucketWriteDebug(), rows.Count, symbol);
    }

    //--------------------------------------------------------------------------
    // Writes the quote list atomically to the given file.
    private static async Task WriteQuotesFileAsync(string path, IReadOnlyList<Quote2> quotes, CancellationToken ct)
    {
        TradeListWriter writer = new() { Trades = quotes };
        await AmmbAtomicFileWriter.WriteAsync(path, writer.WriteTradesAsync, ct).ConfigureAwait(false);
    }

    //--------------------------------------------------------------------------
    // Checks that an existing file can be merged, rewrites it atomically and
    // returns the number of records written.
    private static async Task<uint> WriteQuotesAsync(string path, IEnumerable<Trade2> trades, CancellationToken ct)
    {
        SymbolExportWriter writer = new() { Symbol = path, Records = trades };
        // The compatibility check runs only when a file already exists.
        if (File.Exists(writer.Symbol))
            AmmbFileIntegrity.RequireCompatibleForMerge(writer.Symbol, 3, 5, NativeAmmbTimeframeType.Minute, 10000u, requirePowerOfTenPriceDivisor: true, Messages.MergeValidationLabel());
        // The count starts at zero, so the returned value covers only this write.
        writer.RecordCount = 0u;
        await AmmbAtomicFileWriter.WriteAsync(writer.Symbol, writer.WriteAsync, ct).ConfigureAwait(false);
        return writer.RecordCount;
    }
}
