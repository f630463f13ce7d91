/*
 * Writes provider aggregate bars and trade ticks into per-ticker binary archive files, and builds
 * the paths those archives live at. WriteSourceBarsAsync passes through WriteSourceBarsCore, which
 * accepts only coarse timeframes, validates every bar and then hands the list to WriteBarsAsync
 * with the timeframe's folder and native record type. FindScaleIndex and MarkScaleCandidates pick
 * the smallest power of ten, trying four through nine before zero through three, that turns every
 * price into a whole number within a limit. The static fields set in the type constructor (market
 * zone, two price scales, powers of ten) are shared by every instance.
 */
using System.Globalization;
using WELVORO.Core.MarketData;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Massive.Models;
using WELVORO.Engine.Native;

namespace WELVORO.Massive;

public sealed partial class MassiveDataWriter
{
    /// <summary>
    /// If the market time zone id is not found on the host, FindSystemTimeZoneById throws, and
    /// every later use of this class then fails with a TypeInitializationException.
    /// </summary>
    static MassiveDataWriter()
    {
        MarketZone = TimeZoneInfo.FindSystemTimeZoneById(MassiveMarketCalendarBuilder.MarketTimeZoneId);
        DefaultScale = new PriceScale(10000u, false);
        NoScale = new PriceScale(1000000u, true);
        // LookupTable[i] is ten to the power i for i from 0 to 9, so an index from FindScaleIndex
        // selects its multiplier directly.
        LookupTable =
            [1u, 10u, 100u, 1_000u, 10_000u, 100_000u, 1_000_000u,
             10_000_000u, 100_000_000u, 1_000_000_000u];
    }

    public string GetSchedulePath() => Path.Combine(dataFolder, "Massive", "schedule.txt");

    private static long CountBars(SortedDictionary<long, List<TradeRecord>> buckets)
    {
        long count = 0L;
        foreach (var records in buckets.Values)
            count = checked(count + records.Count);
        return count;
    }

    private static int EncodePrice(decimal value)
        => AmmbPriceEncoding.EncodeExactInt32(value, 4, Resources.Messages.bj());

    private static int EncodeOptionalPrice(decimal? value)
    {
        // A missing price is stored as zero.
        if (value is null) return 0;
        return EncodePrice(value.Value);
    }

    /// <summary>
    /// Both checks come before the cast, so the cast never truncates: -1 and 2147483648 both throw,
    /// and 2147483647 is returned unchanged.
    /// </summary>
    private static int ToInt32Checked(long value, string label)
    {
        if (value < 0) throw new InvalidDataException(label + " must be non-negative.");
        if (value > int.MaxValue) throw new InvalidDataException(label + " exceeds Int32.");
        return (int)value;
    }

    private static int ToWholeQuantityInt(decimal value, string label)
    {
        var units = MassiveQuantity.RequireWholeUnits(value, label);
        // Whole units that pass RequireWholeUnits can still exceed the Int32 field, and such
        // values are rejected here instead of being wrapped by the cast.
        if (units > int.MaxValue)
        {
            throw new InvalidDataException(label + " scalar " + value.ToString(System.Globalization.CultureInfo.InvariantCulture) + " does not fit the WELVORO och OHLCV field.");
        }
        return (int)units;
    }

    private static string GetAssetClassFolder(AssetClass assetClass) => assetClass switch
    {
        AssetClass.Equity => "stock",
        AssetClass.Option => "option",
        AssetClass.Forex => "forex",
        AssetClass.Crypto => "crypto",
        AssetClass.Future => "futures",
        _ => "other"
    };

    /// <summary>The archive file of one ticker in one resolution folder.</summary>
    internal string GetArchivePath(string ticker, AssetClass assetClass, string resolutionFolder) =>
        Path.Combine(dataFolder, GetAssetClassFolder(assetClass), Resources.Messages.bg(), resolutionFolder, ticker.ToLowerInvariant() + Resources.Messages.bS());

    public Task WriteSourceBarsAsync(string ticker, AssetClass assetClass, WELVORO.Core.Models.Timeframe timeframe,
        IEnumerable<MassiveAggregateBar> bars, CancellationToken token = default)
        => WriteSourceBarsCore(ticker, assetClass, timeframe, bars, null, token);

    internal Task WriteSourceBarsCore(string ticker, AssetClass assetClass, WELVORO.Core.Models.Timeframe timeframe,
        IEnumerable<MassiveAggregateBar> bars, MarketDataCoverageRange? replacement, CancellationToken token)
    {
        if (SourceBarResolution.IsCoarse(timeframe))
        {
            // The bars are materialized once, so validation and writing see the same sequence and
            // a one-shot enumerable is not consumed twice.
            var list = bars.ToList();
            ValidateBars(list, timeframe.ToString());
            var folder = SourceBarResolution.Folder(timeframe);
            var nativeType = SourceBarResolution.Native(timeframe);
            return WriteBarsAsync(ticker, assetClass, folder, nativeType,
                list, token, null, coverage: replacement);
        }
        // Timeframes that IsCoarse rejects are never written by this path.
        throw new ArgumentOutOfRangeException(nameof(timeframe), "Source-bar writer requires a positive second, minute, hour, or day multiple.");
    }

    /// <summary>Validates every bar's OHLCV values, trade count and VWAP.</summary>
    private static void ValidateBars(IEnumerable<MassiveAggregateBar> bars, string timeframe)
    {
        foreach (var bar in bars)
        {
            ProviderMarketDataValidation.RequireValidBar(
                "Massive bar " + timeframe,
                bar.TimestampUtc,
                bar.Open,
                bar.High,
                bar.Low,
                bar.Close,
                bar.Volume);
            // Trade count and VWAP are optional, so only values that are present are checked; zero
            // passes both checks.
            if (bar.TradeCount is { } trades && trades < 0) throw new InvalidDataException("Massive bar " + timeframe + " has an invalid trade count.");
            if (bar.VolumeWeightedPrice is { } vwap && vwap < decimal.Zero) throw new InvalidDataException("Massive bar " + timeframe + " has an invalid VWAP.");
        }
    }

    private bool IsCachedFileCurrent(string ticker, AssetClass assetClass,
        string resolutionFolder, IReadOnlyList<MassiveAggregateBar> bars)
    {
        var scan = new BarScan();
        var path = Path.Combine(dataFolder, GetAssetClassFolder(assetClass), "Massive", resolutionFolder, ticker.ToLowerInvariant() + ".ammb");
        // HasWritten is true only for the two resolution folders named here, and the final return
        // depends on it.
        scan.HasWritten = resolutionFolder == Resources.Messages.Ds()
            || resolutionFolder == Resources.Messages.En();
        try
        {
            // If any supplied bar passes the scan check, the method returns true before the
            // existing file is opened.
            if (bars.Any(scan.IsValidBar)) return true;
            if (!File.Exists(path)) return false;
            var header = AmmbHeaderReader.Read(path);
            // A quantity scale other than 1, a price divisor other than 10000 or a wide (exact-metadata)
            // record type each make this return true.
            if (ReadQuantityScale(path) != 1L
                || header.PriceDivisor != 10000u
                || header.RecordType == BinaryBarReader.BarType.TradeBarWithExactMetadata)
                return true;
            // Otherwise a file already stored at the default scales reports true only for those
            // two folders and only when its records carry a trade count.
            return scan.HasWritten && header.RecordType == BinaryBarReader.BarType.TradeBarWithCount;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new InvalidDataException("Existing Massive source dataset could not be inspected: " + path, ex);
        }
    }

    private static bool HasExtraPrecision(decimal value)
    {
        // 214748.3647 is int.MaxValue divided by 10000, the largest value a four-decimal Int32
        // field holds. For example, 1.23456 rounds to 1.2346, so it needs extra precision.
        return value > 214748.3647m
            || decimal.Round(value, 4) != value;
    }

    private static int FindScaleIndex(IEnumerable<MassiveAggregateBar> bars, bool includeVwap, long maxValue)
    {
        var buffers = default(ColumnBuffers);
        buffers.Length = maxValue;
        // Exponent 4 is tried first, so prices with up to four decimals keep the default scale.
        // For example, 1.25 gives 12500 at exponent 4 and returns 4, while 0.00001 fails at
        // exponent 4 (0.1) and passes at exponent 5 (1). A result of -1 means no exponent fits
        // every value.
        buffers.Offsets = new[] { 4, 5, 6, 7, 8, 9, 0, 1, 2, 3 };
        buffers.Flags = new bool[buffers.Offsets.Length];
        Array.Fill(buffers.Flags, true);
        foreach (var b in bars)
        {
            MarkScaleCandidates(b.Open, ref buffers);
            MarkScaleCandidates(b.High, ref buffers);
            MarkScaleCandidates(b.Low, ref buffers);
            MarkScaleCandidates(b.Close, ref buffers);
            if (includeVwap && b.VolumeWeightedPrice is { } vw) MarkScaleCandidates(vw, ref buffers);
        }
        for (int i = 0; i < buffers.Offsets.Length; i++)
            if (buffers.Flags[i]) return buffers.Offsets[i];
        return -1;
    }

    private static void MarkScaleCandidates(decimal v, ref ColumnBuffers buffers)
    {
        for (int i = 0; i < buffers.Offsets.Length; i++)
        {
            if (!buffers.Flags[i]) continue;
            // A candidate is dropped for good once any value scales to a negative number, a number
            // above the limit or a fractional number. An overflowing multiplication drops it the
            // same way.
            try { var scaled = v * LookupTable[buffers.Offsets[i]]; if (scaled < 0 || scaled > buffers.Length || scaled != decimal.Truncate(scaled)) buffers.Flags[i] = false; }
            catch (OverflowException) { buffers.Flags[i] = false; }
        }
    }

    internal MassiveFileSession? OpenSymbolCache(Symbol symbol)
    {
        var path = BuildFilePath(symbol.Ticker, symbol.AssetClass);
        if (!File.Exists(path)) return null;
        // A session is opened only for an existing file whose header read yields no value;
        // otherwise the caller gets null.
        if (ReadTickFileHeader(path, out _).HasValue) return null;
        return new MassiveFileSession(this, symbol, path);
    }

    /// <summary>Atomically writes a trade tick file.</summary>
    private static Task WriteTradeTickRangeAsync(
        string path, long rangeStart, long rangeEnd, IReadOnlyList<MassiveTradeTick> ticks,
        long totalVolume, long targetQuantityScale, PriceScale currentScale, PriceScale basePriceScale,
        CancellationToken token, long rangeMin = 0L, long rangeMax = 0L)
    {
        var writer = new SegmentWriter
        {
            TargetQuantityScale = targetQuantityScale,
            TotalVolume = totalVolume,
            CurrentScale = currentScale,
            RangeMin = rangeMin,
            RangeMax = rangeMax,
            BasePriceScale = basePriceScale,
            SourceName = path,
            RangeStart = rangeStart,
            RangeEnd = rangeEnd,
            Ticks = ticks
        };
        // The checked cast throws OverflowException when the sum is negative or does not fit a
        // uint, so no wrapped count is written.
        writer.RecordCount = checked((uint)(writer.RangeEnd + writer.Ticks.Count + writer.RangeMax));
        // The segment writer's tick callback produces the file content, and AmmbAtomicFileWriter
        // writes it to the path.
        return AmmbAtomicFileWriter.WriteAsync(writer.SourceName, writer.WriteTicksAsync, token);
    }
}
