/*
 * Turns daily bars, minute quote bars, quote ticks and raw bid or ask ticks into binary .ammb
 * files under dataFolder, then asset class, market identifier and a timeframe folder, with the
 * file name built from DataPathResolver's stem. Each write scales prices to integers with a scale
 * from GetDailyBarScale, encodes dates as yyyymmdd integers and orders records in a
 * SortedDictionary before a writer streams them out. Quote ticks take their own path: the file is
 * integrity-checked first, an existing header's scale is reused, and SaveQuoteFileAsync merges or
 * writes fresh, with one retry after an IOException. The daily, minute and raw tick writers
 * recreate the file with only the records passed in.
 */
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using Microsoft.Extensions.Logging;

namespace WELVORO.CTrader.Writers;

public sealed partial class WelvoroDataWriter
{
    /// <summary>
    /// Root folder for every path built here; the constructor rejects null.
    /// </summary>
    private readonly string dataFolder;
    /// <summary>
    /// Path segment placed between the asset class folder and the timeframe folder.
    /// </summary>
    private readonly string marketIdentifier;
    /// <summary>
    /// Optional; every use goes through the null-conditional operator, so a writer without a logger
    /// skips logging.
    /// </summary>
    private readonly ILogger<WelvoroDataWriter>? logger;
    /// <summary>
    /// Holds the allowExistingFileRescale constructor argument.
    /// </summary>
    private readonly bool isEnabled;

    private const int BlockSizeBytes = 32;
    private const int HeaderLength = 6;
    private const int RecordSizeBytes = 48;

    /// <summary>
    /// Buffer size given to every FileStream opened by the four record writers below.
    /// </summary>
    private const int SmallBufferSize = 8192;
    private const int LargeBufferSize = 1024 * 1024;

    /// <summary>
    /// Throws ArgumentNullException for a null dataFolder or marketIdentifier; the logger may be
    /// null.
    /// </summary>
    public WelvoroDataWriter(string dataFolder, string marketIdentifier, ILogger<WelvoroDataWriter>? logger = null, bool compressData = false, bool allowExistingFileRescale = false)
    {
        this.dataFolder = dataFolder ?? throw new ArgumentNullException(nameof(dataFolder));
        this.marketIdentifier = marketIdentifier ?? throw new ArgumentNullException(nameof(marketIdentifier));
        this.logger = logger;
        isEnabled = allowExistingFileRescale;
    }

    public async Task WriteDailyBarsAsync(
        string ticker,
        AssetClass assetClass,
        IEnumerable<DailyBar> bars,
        CancellationToken cancellationToken = default)
    {
        // The file sits in a Daily folder and carries no date in its name, so each call replaces
        // the whole daily history for the ticker.
        string filePath = Path.Combine(dataFolder, AssetClassName(assetClass), marketIdentifier, "Daily", DataPathResolver.GetFileNameStem(ticker, assetClass) + ".ammb");

        // Materialised once because the sequence is read twice, for the scale and for the records.
        var barList = bars.ToList();
        uint scale = GetDailyBarScale(barList);

        // Keyed by the yyyymmdd integer, so the file comes out in ascending date order and a later
        // bar for the same date replaces an earlier one.
        var byDate = new SortedDictionary<int, DailyBar2>();
        foreach (var bar in barList)
        {
            var ymd = bar.Date;
            // Packs the date into decimal digits: month 7 and day 4 add 700 and 4 to year times
            // 10000, so the number reads year, two-digit month, two-digit day, and sorting the
            // integers sorts the dates.
            int yyyymmdd = ymd.Year * 10000 + ymd.Month * 100 + ymd.Day;
            byDate[yyyymmdd] = new DailyBar2(
                yyyymmdd,
                ToScaledInt32(bar.Open, scale),
                ToScaledInt32(bar.High, scale),
                ToScaledInt32(bar.Low, scale),
                ToScaledInt32(bar.Close, scale),
                ToSafeInt32(bar.Volume));
        }

        // Runs even when no bars were given, which leaves an empty file at the path.
        await WriteDailyFileAsync(filePath, byDate, cancellationToken).ConfigureAwait(false);
    }

    public async Task WriteMinuteBarsAsync(
        string ticker,
        AssetClass assetClass,
        DateTime date,
        IEnumerable<QuoteBar> bars,
        CancellationToken cancellationToken = default)
    {
        // Forwards only the bars; the file path does not depend on the date argument.
        await WriteQuoteBarsAsync(ticker, assetClass, bars.ToList(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Layout is dataFolder, asset class, market identifier, Tick, stem plus .ammb; the raw tick
    /// writer uses the same folder but adds a tag before the extension.
    /// </summary>
    public string GetTickBinaryPath(string ticker, AssetClass assetClass)
    {
        string[] parts =
        [
            dataFolder,
            AssetClassName(assetClass),
            marketIdentifier,
            "Tick",
            DataPathResolver.GetFileNameStem(ticker, assetClass) + ".ammb"
        ];

        return Path.Combine(parts);
    }

    public async Task WriteTicksAsync(
        string ticker,
        AssetClass assetClass,
        DateTime date,
        IEnumerable<QuoteTick> ticks,
        CancellationToken cancellationToken = default)
    {
        // Sorted before anything else so grouping and record order follow time; an empty batch
        // returns before the file is checked or touched.
        var quotes = ticks.OrderBy(t => t.Timestamp).ToList();
        if (quotes.Count == 0)
            return;

        string filePath = GetTickBinaryPath(ticker, assetClass);
        // Runs before the header read so the scale comes from whatever file remains after the
        // integrity check.
        QuarantineIfCorrupt(filePath);
        // New prices reuse the scale already in an existing file's header; the scale of this batch
        // applies only when no readable header is found.
        uint precision = ReadExistingScale(filePath) ?? GetDailyBarScale(quotes);

        // False means either no groups were built or the write hit an IOException; in both cases
        // the second attempt below runs.
        bool merged = await SaveIndexAsync(filePath, quotes, precision, cancellationToken).ConfigureAwait(false);
        if (merged)
            return;

        // Repeats the integrity check and grouping once; an IOException here is not caught and
        // reaches the caller.
        await SaveIndexWithRetryAsync(filePath, quotes, precision, cancellationToken).ConfigureAwait(false);
    }

    private async Task<bool> SaveIndexAsync(
        string path,
        List<QuoteTick> ticks,
        uint precision,
        CancellationToken cancellationToken)
    {
        // Grouping happens before the try, so only failures from the file write are turned into
        // false.
        var groups = GroupQuotes(ticks, precision);
        if (groups.Count == 0)
            return false;

        try
        {
            await SaveQuoteFileAsync(path, groups, precision, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }

    private async Task<bool> SaveIndexWithRetryAsync(
        string path,
        List<QuoteTick> ticks,
        uint precision,
        CancellationToken cancellationToken)
    {
        // The earlier failed write may have left a damaged file, so the check is done again before
        // the second write.
        QuarantineIfCorrupt(path);
        var groups = GroupQuotes(ticks, precision);
        // The result is discarded by WriteTicksAsync; an empty grouping ends the call without
        // writing.
        if (groups.Count == 0)
            return false;

        await SaveQuoteFileAsync(path, groups, precision, cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Writes the quote tick file with its AMMB header and scale. A stored file is merged with the
    /// new records, so the ticks of earlier days stay.
    /// </summary>
    private static Task SaveQuoteFileAsync(
        string path,
        SortedDictionary<long, List<QuoteRecord>> groups,
        uint precision,
        CancellationToken cancellationToken) =>
        ReadHeader(path, 3, 28, BarDateSelectors.Instance.ReadTimestampKeyAlt) is { } header
            ? AmmbAtomicFileWriter.WriteAsync(path, new ArchiveJob { filePath = path, header = header, position = precision, quotes = groups.Values.SelectMany(list => list).ToList() }.ReadQuotesAsync, cancellationToken)
            : WriteBarGroupsAsync(path, Localization.StringTable.LoadString534(), precision, groups, cancellationToken);

    /// <summary>
    /// Groups quotes by time key; a repeated identical quote at one time is kept once.
    /// </summary>
    private static SortedDictionary<long, List<QuoteRecord>> GroupQuotes(List<QuoteTick> ticks, uint precision)
    {
        // Ordered by the key from ComputeTimeKey, so Values enumerate groups in ascending key
        // order.
        var groups = new SortedDictionary<long, List<QuoteRecord>>();
        foreach (var tick in ticks)
        {
            // Date and time of day come straight from Timestamp's own fields, with no time zone
            // conversion here.
            int date = tick.Timestamp.Year * 10000 + tick.Timestamp.Month * 100 + tick.Timestamp.Day;
            AddIfAbsent(groups, ComputeTimeKey(tick), new QuoteRecord(
                date,
                (int)tick.Timestamp.TimeOfDay.TotalMilliseconds,
                ToScaledInt32(tick.Bid, precision),
                ToScaledInt32(tick.Ask, precision),
                ToSafeInt32(tick.BidSize),
                ToSafeInt32(tick.AskSize)));
        }

        return groups;
    }

    /// <summary>
    /// Date times 100000000 plus milliseconds; a day has at most 86,399,999 ms, below 100,000,000,
    /// so the time never spills into the date digits.
    /// </summary>
    private static long QuoteSortKey(QuoteRecord r) => r.DateYYYYMMDD * 100000000L + r.MsFromMidnight;

    public async Task WriteRawBidTicksAsync(
        string ticker,
        AssetClass assetClass,
        DateTime date,
        IEnumerable<RawTick> ticks,
        CancellationToken cancellationToken = default)
    {
        // The _Bid tag keeps bid ticks in a file separate from the ask ticks and the quote ticks.
        await WriteRawTicksAsync(ticker, assetClass, ticks, "_Bid", cancellationToken).ConfigureAwait(false);
    }

    public async Task WriteRawAskTicksAsync(
        string ticker,
        AssetClass assetClass,
        DateTime date,
        IEnumerable<RawTick> ticks,
        CancellationToken cancellationToken = default)
    {
        await WriteRawTicksAsync(ticker, assetClass, ticks, "_Ask", cancellationToken).ConfigureAwait(false);
    }

    private async Task WriteRawTicksAsync(
        string ticker,
        AssetClass assetClass,
        IEnumerable<RawTick> ticks,
        string tag,
        CancellationToken cancellationToken)
    {
        // Tick folder with the tag placed between the stem and the extension.
        string filePath = Path.Combine(dataFolder, AssetClassName(assetClass), marketIdentifier, "Tick", DataPathResolver.GetFileNameStem(ticker, assetClass) + tag + ".ammb");

        // One list per day; the long key holds the yyyymmdd integer, so days come out in ascending
        // order.
        var byDay = new SortedDictionary<long, List<TickRecord>>();
        // OrderBy is a stable sort, so ticks with the same millisecond keep their input order
        // inside a day's list.
        var ordered = ticks.OrderBy(t => t.TimestampMs).ToList();
        uint scale = GetDailyBarScale(ordered);
        foreach (var tick in ordered)
        {
            // Unix milliseconds are read as UTC, so day boundaries for raw ticks fall at UTC
            // midnight.
            var timestamp = DateTimeOffset.FromUnixTimeMilliseconds(tick.TimestampMs).UtcDateTime;
            int yyyymmdd = timestamp.Year * 10000 + timestamp.Month * 100 + timestamp.Day;

            if (!byDay.TryGetValue(yyyymmdd, out var list))
            {
                list = [];
                byDay[yyyymmdd] = list;
            }
            // The fourth field is written as 0 for every raw tick.
            list.Add(new TickRecord(
                yyyymmdd,
                (int)timestamp.TimeOfDay.TotalMilliseconds,
                ToScaledInt32(tick.Price, scale),
                0));
        }

        // Runs even with no ticks, leaving an empty file at the path.
        await WriteTickFileAsync(filePath, byDay, cancellationToken).ConfigureAwait(false);
    }

    private async Task WriteQuoteBarsAsync(
        string ticker,
        AssetClass assetClass,
        List<QuoteBar> bars,
        CancellationToken cancellationToken)
    {
        string filePath = Path.Combine(dataFolder, AssetClassName(assetClass), marketIdentifier, "Minute", DataPathResolver.GetFileNameStem(ticker, assetClass) + ".ammb");

        // Keyed by CombineKey of date and time, so a later bar at the same minute replaces an
        // earlier one and output is in time order.
        var records = new SortedDictionary<long, QuoteBarRecord>();
        uint scale = GetDailyBarScale(bars);
        foreach (var bar in bars)
        {
            var record = ToQuoteBarRecord(bar, scale);
            records[QuoteBarSortKey(record)] = record;
        }

        // Unlike the daily and raw tick paths, an empty batch leaves any existing file untouched.
        if (records.Count == 0)
            return;

        await WriteQuoteBarFileAsync(filePath, records, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Bid and ask prices share one scale; volumes pass through ToSafeInt32 unscaled.
    /// </summary>
    private static QuoteBarRecord ToQuoteBarRecord(QuoteBar bar, uint scale)
    {
        var timeOfDay = bar.Timestamp.TimeOfDay;
        int msFromMidnight = (int)timeOfDay.TotalMilliseconds;
        int yyyymmdd = bar.Timestamp.Year * 10000 + bar.Timestamp.Month * 100 + bar.Timestamp.Day;

        return new QuoteBarRecord(
            yyyymmdd,
            msFromMidnight,
            ToScaledInt32(bar.BidOpen, scale),
            ToScaledInt32(bar.BidHigh, scale),
            ToScaledInt32(bar.BidLow, scale),
            ToScaledInt32(bar.BidClose, scale),
            ToSafeInt32(bar.BidVolume),
            ToScaledInt32(bar.AskOpen, scale),
            ToScaledInt32(bar.AskHigh, scale),
            ToScaledInt32(bar.AskLow, scale),
            ToScaledInt32(bar.AskClose, scale),
            ToSafeInt32(bar.AskVolume));
    }

    private static long QuoteBarSortKey(QuoteBarRecord r) => CombineKey(r.DateYYYYMMDD, r.MsFromMidnight);

    /// <summary>
    /// Puts the date in the high 32 bits and the milliseconds in the low 32; the uint cast keeps a
    /// negative int from sign-extending over the date bits. With ms 1000 the key is the date
    /// shifted left 32 with 1000 in the low bits.
    /// </summary>
    private static long CombineKey(int dateYyyymmdd, int msFromMidnight) => (long)dateYyyymmdd << 32 | (uint)msFromMidnight;

    private void QuarantineIfCorrupt(string path)
    {
        // Logs a warning, with the path as its argument, only when TryQuarantineIfCorrupt reports
        // true.
        if (AmmbFileIntegrity.TryQuarantineIfCorrupt(path, logger))
        {
            logger?.LogWarning(Localization.StringTable.StringEntry36(), path);
        }
    }

    /// <summary>
    /// Returns null for a missing file, a short or truncated header, a first four bytes other than
    /// AMMB, a version field other than 2, or an IOException; otherwise the caller uses the
    /// returned value as the tick scale.
    /// </summary>
    private static uint? ReadExistingScale(string path)
    {
        if (!File.Exists(path))
            return null;

        try
        {
            // FileShare.Read lets other readers keep the file open while the header is read.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var reader = new BinaryReader(stream);

            var headerBytes = reader.ReadBytes(4);
            if (headerBytes.Length < 4)
                return null;

            if (headerBytes[0] != (byte)'A' || headerBytes[1] != (byte)'M' || headerBytes[2] != (byte)'M' || headerBytes[3] != (byte)'B')
                return null;

            // BinaryReader reads little-endian, so the version is the two bytes right after the
            // magic.
            if (reader.ReadUInt16() != 2)
                return null;

            // Skips the four bytes before the scale; the scale is the next four.
            reader.ReadUInt32();
            return reader.ReadUInt32();
        }
        catch (EndOfStreamException)
        {
            return null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes fields in the order DailyBar2 deconstructs, with no header, record count or scale
    /// stored in the file.
    /// </summary>
    private static async Task WriteDailyFileAsync(
        string filePath,
        SortedDictionary<int, DailyBar2> bars,
        CancellationToken cancellationToken)
    {
        string? directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        // FileMode.Create truncates an existing file before the first record is written.
        await using var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, SmallBufferSize, FileOptions.Asynchronous);
        using var writer = new BinaryWriter(stream);

        foreach (var bar in bars.Values)
        {
            // Cancellation is checked before each record; a cancelled call leaves a file holding
            // only the records written so far.
            cancellationToken.ThrowIfCancellationRequested();
            var (date, open, high, low, close, volume) = bar;
            writer.Write(date);
            writer.Write(open);
            writer.Write(high);
            writer.Write(low);
            writer.Write(close);
            writer.Write(volume);
        }
    }

    /// <summary>
    /// Writes each time group's records in list order, with no header, inside ascending key order.
    /// </summary>
    private static async Task WriteQuoteFileAsync(
        string filePath,
        SortedDictionary<long, List<QuoteRecord>> quotesByTime,
        CancellationToken cancellationToken)
    {
        string? directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        await using var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, SmallBufferSize, FileOptions.Asynchronous);
        using var writer = new BinaryWriter(stream);

        foreach (var list in quotesByTime.Values)
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var record in list)
            {
                var (date, msFromMidnight, bid, ask, bidSize, askSize) = record;
                writer.Write(date);
                writer.Write(msFromMidnight);
                writer.Write(bid);
                writer.Write(ask);
                writer.Write(bidSize);
                writer.Write(askSize);
            }
        }
    }

    /// <summary>
    /// Each record is date, milliseconds from midnight, price and size, written in day order and
    /// then list order.
    /// </summary>
    private static async Task WriteTickFileAsync(
        string filePath,
        SortedDictionary<long, List<TickRecord>> ticksByTime,
        CancellationToken cancellationToken)
    {
        string? directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        await using var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, SmallBufferSize, FileOptions.Asynchronous);
        using var writer = new BinaryWriter(stream);

        foreach (var list in ticksByTime.Values)
        {
            // Checked once per day's list, not per record.
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var record in list)
            {
                var (date, msFromMidnight, price, size) = record;
                writer.Write(date);
                writer.Write(msFromMidnight);
                writer.Write(price);
                writer.Write(size);
            }
        }
    }

    /// <summary>
    /// Writes twelve fields per bar, bid block then ask block, in ascending key order.
    /// </summary>
    private static async Task WriteQuoteBarFileAsync(
        string filePath,
        SortedDictionary<long, QuoteBarRecord> bars,
        CancellationToken cancellationToken)
    {
        string? directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        await using var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, SmallBufferSize, FileOptions.Asynchronous);
        // Declared after the stream, so it is disposed first and flushes its buffer into the
        // stream before the stream closes.
        using var writer = new BinaryWriter(stream);

        foreach (var record in bars.Values)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (date, msFromMidnight, bidOpen, bidHigh, bidLow, bidClose, bidVolume, askOpen, askHigh, askLow, askClose, askVolume) = record;
            writer.Write(date);
            writer.Write(msFromMidnight);
            writer.Write(bidOpen);
            writer.Write(bidHigh);
            writer.Write(bidLow);
            writer.Write(bidClose);
            writer.Write(bidVolume);
            writer.Write(askOpen);
            writer.Write(askHigh);
            writer.Write(askLow);
            writer.Write(askClose);
            writer.Write(askVolume);
        }
    }
}
