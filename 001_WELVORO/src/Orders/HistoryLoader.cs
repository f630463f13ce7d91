/*
 * Reads, merges and rewrites per-symbol market data files in the .ammb column format, and
 * delegates crypto range loads to CryptoHistoryCoverage. Each public load first takes an
 * in-process lock keyed on the file's full path, then a cross-process lock, and holds both until
 * the write ends. WriteAsync rounds and checks incoming records, merges them with the rows
 * ReadExisting returns, then rewrites the whole file. Coverage receipts are read before that
 * rewrite and handed back afterwards, so they survive it.
 */
using System.Security.Cryptography;
using System.Text;
using WELVORO.Alpaca;
using WELVORO.Core.Concurrency;
using WELVORO.Core.Configuration;
using WELVORO.Data.Loading;

namespace Orders;

/// <summary>Writes Alpaca history to the shared .ammb column format.</summary>
internal sealed class HistoryLoader
{
    /// <summary>
    /// Shared by every instance and keyed case-insensitively on the full path, so two loaders
    /// aiming at the same file queue behind each other.
    /// </summary>
    private static readonly KeyedAsyncLock PathLocks = new(StringComparer.OrdinalIgnoreCase);

    private readonly string _dataFolder;

    /// <summary>Initializes the Alpaca AMMB store with the data root.</summary>
    public HistoryLoader(string dataFolder) => _dataFolder = dataFolder;

    /// <summary>
    /// Takes the same two locks as WriteAsync, then hands the range, the broker-adjusted basis and
    /// the optional record cap to CryptoHistoryCoverage.WriteAsync.
    /// </summary>
    public async Task LoadRangeAsync(
        string provider,
        string symbol,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken,
        long? maxRecords = null)
    {
        // Both lock keys come from the full path, so relative and absolute spellings of one file
        // share a lock.
        string path = AlpacaStoragePaths.ResolveCryptoDataPath(_dataFolder, provider, symbol);
        using IDisposable pathLock =
            await PathLocks.AcquireAsync(Path.GetFullPath(path), cancellationToken).ConfigureAwait(false);
        using CrossProcessFileLock fileLock = await CrossProcessFileLock.AcquireAsync(
            Path.Combine(_dataFolder, Symbols.Launch.LockDirectoryName),
            $"{Symbols.Locking.FileLockPrefix}{Convert.ToHexString(SHA256.HashData(
                Encoding.UTF8.GetBytes(Path.GetFullPath(path))))}",
            cancellationToken).ConfigureAwait(false);
        // Both usings release only after this await, so the write runs entirely under the locks.
        await CryptoHistoryCoverage.WriteAsync(
            path,
            fromUtc,
            toUtc,
            cancellationToken,
            Symbols.Storage.AlpacaBrokerAdjusted,
            true,
            maxRecords).ConfigureAwait(false);
    }

    /// <summary>
    /// The file symbol is a constant picked by the crypto flag, not taken from the bars: crypto
    /// goes to Symbols.Crypto as daily rows, anything else to Symbols.EquityBest as minute rows.
    /// Each row holds four prices and one volume column.
    /// </summary>
    public Task LoadBarsAsync(
        string provider,
        IReadOnlyList<Bar2> bars,
        bool crypto,
        CancellationToken cancellationToken) => WriteAsync(
            provider,
            crypto ? Symbols.Crypto : Symbols.EquityBest,
            BinaryBarReader.BarType.TradeBarWide,
            crypto ? BinaryBarReader.TimeframeType.Daily : BinaryBarReader.TimeframeType.Minute,
            bars.Select(static bar => new MarketRecord(
                bar.TimestampUtc,
                [bar.Open, bar.High, bar.Low, bar.Close],
                [CheckedPriceInt64(bar.Volume)],
                Identity: 0)),
            cancellationToken);

    /// <summary>
    /// Trade rows hold one price plus size and trade id; the id also becomes the record identity
    /// that WriteAsync deduplicates on.
    /// </summary>
    public Task LoadQuotesAsync(
        string provider,
        IReadOnlyList<Trade> trades,
        CancellationToken cancellationToken) => WriteAsync(
            provider,
            Resources.Messages.eG(),
            BinaryBarReader.BarType.Trade,
            BinaryBarReader.TimeframeType.Tick,
            trades.Select(static trade => new MarketRecord(
                trade.TimestampUtc,
                [trade.Price],
                [CheckedPriceInt64(trade.Size), trade.TradeId],
                trade.TradeId)),
            cancellationToken);

    /// <summary>
    /// Quote rows hold bid and ask prices and sizes; identity is 0 because quotes are deduplicated
    /// by their full content instead.
    /// </summary>
    public Task LoadQuotesAsync(
        string provider,
        IReadOnlyList<Quote> quotes,
        CancellationToken cancellationToken) => WriteAsync(
            provider,
            Resources.Messages.DateDomain(),
            BinaryBarReader.BarType.Quote,
            BinaryBarReader.TimeframeType.Tick,
            quotes.Select(static quote => new MarketRecord(
                quote.TimestampUtc,
                [quote.BidPrice, quote.AskPrice],
                [CheckedPriceInt64(quote.BidSize), CheckedPriceInt64(quote.AskSize)],
                Identity: 0)),
            cancellationToken);

    /// <summary>
    /// Daily values drop the time of day and become UTC; other timeframes drop sub-millisecond
    /// ticks and keep their Kind, so 12:00:00.1234567 becomes 12:00:00.123.
    /// </summary>
    internal static DateTime TruncateToTimeframe(DateTime value, BinaryBarReader.TimeframeType timeframe) =>
        timeframe == BinaryBarReader.TimeframeType.Daily
            ? DateTime.SpecifyKind(value.Date, DateTimeKind.Utc)
            : new DateTime(value.Ticks - value.Ticks % TimeSpan.TicksPerMillisecond, value.Kind);

    /// <summary>
    /// Stores a size with nine implied decimal places: 1.5 becomes 1,500,000,000.
    /// </summary>
    private static long CheckedPriceInt64(decimal value)
    {
        if (value < 0)
        {
            throw new InvalidDataException(
                "An Alpaca AMMB integer column value is negative or exceeds the Int64 storage contract.");
        }

        // Any digit past the ninth decimal leaves a fraction after scaling, so 0.0000000001 scales
        // to 0.1 and is rejected.
        decimal scaled = value * 1_000_000_000m;
        if (decimal.Truncate(scaled) != scaled)
        {
            throw new InvalidDataException($"Alpaca integer storage received a fractional value: {value}.");
        }

        // Checked after scaling, because a value below long.MaxValue can still overflow once
        // multiplied by a billion.
        if (scaled > long.MaxValue)
        {
            throw new InvalidDataException(
                "An Alpaca AMMB integer column value is negative or exceeds the Int64 storage contract.");
        }

        return (long)scaled;
    }

    private async Task WriteAsync(
        string provider,
        string symbol,
        BinaryBarReader.BarType recordType,
        BinaryBarReader.TimeframeType timeframeType,
        IEnumerable<MarketRecord> records,
        CancellationToken cancellationToken)
    {
        // The path is resolved through the crypto path helper for every record type, including
        // equity bars, trades and quotes.
        string path = AlpacaStoragePaths.ResolveCryptoDataPath(_dataFolder, provider, symbol);
        using IDisposable pathLock =
            await PathLocks.AcquireAsync(Path.GetFullPath(path), cancellationToken).ConfigureAwait(false);
        using CrossProcessFileLock fileLock = await CrossProcessFileLock.AcquireAsync(
            Path.Combine(_dataFolder, Symbols.Launch.LockDirectoryName),
            $"{Symbols.Locking.FileLockPrefix}{Convert.ToHexString(SHA256.HashData(
                Encoding.UTF8.GetBytes(Path.GetFullPath(path))))}",
            cancellationToken).ConfigureAwait(false);
        // Read before the rewrite: receipts must be captured from the current file so they can be
        // restored after it is replaced.
        bool existing = File.Exists(path);
        MarketDataCoverageIdentity identity =
            CryptoHistoryCoverage.Identity(path, Symbols.Storage.AlpacaBrokerAdjusted);
        IReadOnlyList<MarketDataCoverageReceipt> receipts = MarketDataCoverage.Read(path, identity);
        List<MarketRecord> ordered = existing ? ReadExisting(path, recordType, timeframeType) : [];

        // Prices are rounded to nine places away from zero, which keeps DecimalPlaces within its
        // limit of nine; integer columns pass through unchanged.
        MarketRecord[] incoming = records.Select(record => record with
        {
            Timestamp = TruncateToTimeframe(record.Timestamp, timeframeType),
            Prices = record.Prices
                .Select(static price => decimal.Round(price, 9, MidpointRounding.AwayFromZero))
                .ToArray(),
        }).ToArray();
        // Nothing is written when no records arrive, although the existing file has already been
        // read and validated by this point.
        if (incoming.Length == 0)
        {
            return;
        }

        foreach (MarketRecord record in incoming)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Every record is checked before any merge or write, so one bad record leaves the file
            // untouched.
            if (record.Timestamp.Kind != DateTimeKind.Utc || record.Timestamp <= DateTime.UnixEpoch ||
                record.Prices.Any(static price => price <= 0) ||
                record.Integers.Any(static integer => integer < 0))
            {
                throw new InvalidDataException("An Alpaca AMMB record has an invalid timestamp, price or integer column.");
            }
        }

        // Bars are keyed by timestamp and an incoming bar replaces a stored one; if two incoming
        // bars share a timestamp, the later one wins.
        if (recordType == BinaryBarReader.BarType.TradeBarWide)
        {
            Dictionary<DateTime, MarketRecord> byTimestamp = ordered.ToDictionary(static item => item.Timestamp);
            foreach (MarketRecord record in incoming)
            {
                byTimestamp[record.Timestamp] = record;
            }

            ordered = byTimestamp.Values.OrderBy(static item => item.Timestamp).ToList();
        }
        else if (recordType == BinaryBarReader.BarType.Trade)
        {
            // Trades are keyed by identity; a repeat is accepted only if it matches exactly, so
            // replaying a batch changes nothing.
            Dictionary<long, MarketRecord> byIdentity = ordered.ToDictionary(static item => item.Identity);
            foreach (MarketRecord record in incoming)
            {
                if (record.Identity <= 0)
                {
                    throw new InvalidDataException("An Alpaca AMMB trade identity must be positive.");
                }

                if (byIdentity.TryGetValue(record.Identity, out MarketRecord? exact))
                {
                    if (!SameRecord(exact, record))
                    {
                        throw new InvalidDataException($"Conflicting Alpaca replay for identity {record.Identity}.");
                    }

                    continue;
                }

                byIdentity[record.Identity] = record;
            }

            // A repeated identity keeps the stored record and its place, and the merged set is
            // then re-sorted by timestamp.
            ordered = byIdentity.Values.OrderBy(static item => item.Timestamp).ToList();
        }
        else
        {
            // Quotes are appended and sorted; OrderBy is stable, so existing rows come first, and
            // DistinctBy then drops exact repeats of timestamp, both prices and both sizes.
            ordered.AddRange(incoming);
            ordered = ordered
                .OrderBy(static item => item.Timestamp)
                .DistinctBy(static item => (item.Timestamp, item.Prices[0], item.Prices[1], item.Integers[0], item.Integers[1]))
                .ToList();
        }

        // One decimal count covers every price in the file, and the divisor is 10 to that power,
        // at most 10^9, which fits in a uint.
        int decimals = DecimalPlaces(ordered);
        uint divisor = checked((uint)Math.Pow(10, decimals));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporaryPath = path + ".tmp";
        // A leftover temporary file is renamed with a unique suffix instead of deleted.
        if (File.Exists(temporaryPath))
        {
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(
                temporaryPath,
                temporaryPath + Symbols.Storage.ReplacementPreviousSuffix + Guid.NewGuid().ToString("N"));
        }

        await AmmbAtomicFileWriter.WriteAsync(path, (stream, cancellation) =>
        {
            using BinaryWriter writer = new(stream, Encoding.UTF8, leaveOpen: true);
            // Header layout in order: magic, version 2, row count, price divisor, a fixed 3,
            // record type, timeframe, embedded data basis in a 14-byte reserved field, then the
            // timezone id.
            writer.Write("AMMB"u8);
            writer.Write((ushort)2);
            writer.Write(checked((uint)ordered.Count));
            writer.Write(divisor);
            writer.Write((ushort)3);
            writer.Write((byte)recordType);
            writer.Write((byte)timeframeType);
            AmmbEmbeddedDataBasis.Write(writer, Symbols.Storage.AlpacaBrokerAdjusted, reservedLength: 14);
            writer.Write("UTC"u8);
            foreach (MarketRecord record in ordered)
            {
                cancellation.ThrowIfCancellationRequested();
                // The date is packed as Year*10000 + Month*100 + Day, which ReadExisting reverses
                // with division and modulo.
                writer.Write(record.Timestamp.Year * 10000 + record.Timestamp.Month * 100 + record.Timestamp.Day);
                // Milliseconds since midnight, for example 09:30:00.250 gives 34,200,250, well
                // within an int.
                writer.Write(checked((int)record.Timestamp.TimeOfDay.TotalMilliseconds));
                decimal[] prices = record.Prices;
                for (int i = 0; i < prices.Length; i++)
                {
                    decimal scaled = prices[i];
                    // Every price uses the file-wide decimal count, so the writer has no per-row
                    // scale.
                    writer.Write(AmmbPriceEncoding.EncodeExactInt64(scaled, decimals, "Alpaca AMMB price"));
                }

                long[] integers = record.Integers;
                for (int i = 0; i < integers.Length; i++)
                {
                    long integer = integers[i];
                    writer.Write(integer);
                }
            }

            return Task.CompletedTask;
        }, cancellationToken).ConfigureAwait(false);
        // Restores the receipts read before the rewrite onto the replaced file.
        await MarketDataCoverage.PreserveAfterArchiveRewriteAsync(
            path,
            identity,
            receipts,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Arrays are compared element by element; record equality alone would compare only the array
    /// references.
    /// </summary>
    private static bool SameRecord(MarketRecord left, MarketRecord right) =>
        left.Timestamp == right.Timestamp &&
        left.Prices.SequenceEqual(right.Prices) &&
        left.Integers.SequenceEqual(right.Integers);

    /// <summary>
    /// Rebuilds the stored rows so they can be merged; a file whose version, type, timeframe,
    /// timezone or length does not match is rejected instead of mixed into.
    /// </summary>
    private static List<MarketRecord> ReadExisting(string path, BinaryBarReader.BarType expectedType,
        BinaryBarReader.TimeframeType timeframeType)
    {
        AmmbHeader header = AmmbHeaderReader.Read(path);
        if (header.Version != 2 || header.RecordType != expectedType || header.Timeframe != timeframeType ||
            header.TimezoneId != "UTC" || header.RecordRegionEnd != header.FileLength)
        {
            throw new InvalidDataException($"Unsupported Alpaca AMMB file: {path}");
        }

        AmmbEmbeddedDataBasis.Require(path, Symbols.Storage.AlpacaBrokerAdjusted);

        List<MarketRecord> records = [];
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using BinaryReader reader = new(stream);
        stream.Position = header.DataOffset;
        // Column counts mirror the writers: bars have four prices and one integer, trades one and
        // two, quotes two and two.
        int priceCount = expectedType == BinaryBarReader.BarType.TradeBarWide ? 4 : expectedType == BinaryBarReader.BarType.Trade ? 1 : 2,
            integerCount = expectedType == BinaryBarReader.BarType.TradeBarWide ? 1 : 2;
        for (ulong row = 0; row < header.RecordCount; row++)
        {
            int date = reader.ReadInt32(), time = reader.ReadInt32();
            DateTime timestamp;
            try
            {
                // An impossible month or day, or a time outside one day, becomes
                // InvalidDataException rather than an out-of-range error.
                timestamp = new DateTime(date / 10000, (date / 100) % 100, date % 100, 0, 0, 0, DateTimeKind.Utc);
                if (time < 0 || time >= 86_400_000)
                {
                    throw new ArgumentOutOfRangeException(nameof(time));
                }

                timestamp = timestamp.AddMilliseconds(time);
            }
            catch (ArgumentOutOfRangeException exception)
            {
                throw new InvalidDataException("Invalid AMMB historical range.", exception);
            }

            // Stored integers are divided by the header divisor, so 12345 with divisor 100 reads
            // back as 123.45.
            decimal[] prices = Enumerable.Range(0, priceCount)
                .Select(_ => (decimal)reader.ReadInt64() / header.PriceDivisor).ToArray();
            // Rows must not go backwards in time; equal timestamps are allowed, as quotes and
            // trades can share one.
            if ((records.Count > 0 && timestamp < records[^1].Timestamp) ||
                prices.Any(static price => price <= 0))
            {
                throw new InvalidDataException("An existing Alpaca AMMB file holds an unordered or invalid record.");
            }

            long[] integers = Enumerable.Range(0, integerCount).Select(_ => reader.ReadInt64()).ToArray();
            if (integers.Any(static integer => integer < 0))
            {
                throw new InvalidDataException("An existing Alpaca AMMB file holds an unordered or invalid record.");
            }

            // For trades the second integer column is the trade id, which restores the identity
            // used for deduplication.
            records.Add(new MarketRecord(timestamp, prices, integers,
                expectedType == BinaryBarReader.BarType.Trade ? integers[1] : 0));
        }

        return records;
    }

    /// <summary>
    /// The scale carries across values and only grows: after 1.5 the count is 1, then 2.25*10 =
    /// 22.5 is still fractional, so it rises to 2.
    /// </summary>
    private static int DecimalPlaces(IEnumerable<MarketRecord> records)
    {
        int count = 0;
        decimal scale = 1;
        foreach (decimal value in records.SelectMany(static record => record.Prices))
        {
            while (decimal.Truncate(value * scale) != value * scale)
            {
                // The limit is reached only by values rounded at more than nine places or read
                // from an existing file, because incoming prices are already rounded to nine.
                if (count == 9)
                {
                    throw new InvalidDataException($"Alpaca .ammb price decimals exceed 9 for one file: {value}.");
                }

                scale *= 10;
                count++;
            }
        }

        return count;
    }

    private sealed record MarketRecord(
        DateTime Timestamp,
        decimal[] Prices,
        long[] Integers,
        long Identity);
}
