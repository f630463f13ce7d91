/*
 * Reads, validates and writes an on-disk archive of Alpaca quote ticks made of a binary header
 * followed by fixed-width records. The constructor fixes the data folder, the feed-specific market
 * folder, the symbol mode and whether archive files may be cloned. A marker file per directory
 * records the symbol mode: WriteSymbolModeMarkerAsync writes it and EnsureSymbolModeMarker rejects
 * a directory whose marker disagrees. Quotes pass ValidateQuote and an ordering check before
 * WriteTick encodes them, and TryReadValidRecordRegion checks an existing file's header and length
 * before its records are used.
 */
using WELVORO.Core.LiveBroker;
using WELVORO.Data.Loading;
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;

namespace Orders;

internal sealed partial class AlpacaQuoteArchive
{
    private readonly string dataFolder;
    private readonly string? customTickDirectory;
    /// <summary>
    /// Chooses the symbol-mode text expected in each directory marker, and makes a missing marker
    /// an error instead of being tolerated.
    /// </summary>
    private readonly bool exactHistoricalSymbols;
    private readonly bool allowQuoteArchiveCloning;
    private readonly ILogger<AlpacaQuoteArchive>? logger;
    private readonly string tickMarketFolder;
    private readonly string rawBarDataBasis;
    private const string BarsAsOfNoneBasisVersion = "alpaca-bars-asof-none-v1";
    private const string BarsAsOfCurrentBasisVersion =
        "alpaca-bars-asof-current-v1";
    private const string ProviderName = "alpaca";
    /// <summary>
    /// Must equal the header's PriceDivisor or TryReadValidRecordRegion rejects the file.
    /// </summary>
    private const uint PriceDivisor = 10000u;
    private const int HeaderSizeBytes = 112;
    private const int RecordFieldCount = 7;
    /// <summary>
    /// Seven 4-byte fields, matching the seven int writes in WriteTick.
    /// </summary>
    private const int RecordSizeBytes = 28;
    private const int BarRecordSizeBytes = 32;
    private const int BarFieldCount = 6;

    /// <summary>
    /// Binds the macOS clonefile call with paths marshalled as UTF-8; SetLastError keeps errno
    /// available through Marshal.GetLastPInvokeError after a -1 return.
    /// </summary>
    [DllImport("libSystem.B.dylib", EntryPoint = "clonefile", SetLastError = true)]
    private static extern int CloneFile(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string source,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string destination,
        int flags);

    public AlpacaQuoteArchive(
        string dataFolder,
        ILogger<AlpacaQuoteArchive>? logger = null,
        string? quoteTickDirectoryOverride = null,
        bool exactHistoricalSymbols = false,
        bool allowQuoteArchiveCloning = true,
        string storeFeed = "sip")
    {
        // The store feed, "sip" by default, picks both the tick market folder and the raw bar data
        // basis.
        this.dataFolder = dataFolder ?? throw new ArgumentNullException(nameof(dataFolder));
        tickMarketFolder = AlpacaStockFeeds.MarketFolder(storeFeed);
        rawBarDataBasis = AlpacaStockFeeds.RawBarDataBasis(storeFeed);
        this.exactHistoricalSymbols = exactHistoricalSymbols;
        this.allowQuoteArchiveCloning = allowQuoteArchiveCloning;
        this.logger = logger;
        // A blank override means no custom directory; otherwise the path is made absolute against
        // the working directory at construction time.
        customTickDirectory = string.IsNullOrWhiteSpace(quoteTickDirectoryOverride)
            ? null
            : Path.GetFullPath(quoteTickDirectoryOverride);
    }

    private void EnsureSymbolModeMarker(string directory)
    {
        var markerPath = directory + Resources.Messages.fc();
        // A missing marker is accepted in the default mode, so older directories still load, but
        // exact historical symbols require one.
        if (!File.Exists(markerPath))
        {
            if (exactHistoricalSymbols)
                throw new InvalidDataException(
                    Resources.Messages.fD() + directory + Resources.Messages.fd());
            return;
        }

        var expected = exactHistoricalSymbols
            ? Resources.Messages.fe()
            : Resources.Messages.fE();
        // The marker is trimmed before comparison, so surrounding whitespace or a trailing newline
        // does not cause a mismatch.
        if (File.ReadAllText(markerPath).Trim() != expected)
            throw new InvalidDataException(
                Resources.Messages.fD() + directory + Resources.Messages.fF());
    }

    /// <summary>
    /// Writes the same mode text that EnsureSymbolModeMarker expects to the same marker path,
    /// handing the buffered writer's WriteAsync to AmmbAtomicFileWriter as the write callback.
    /// </summary>
    private Task WriteSymbolModeMarkerAsync(string directory, CancellationToken ct)
    {
        var writer = new ByteBlockWriter();
        writer.Payload = System.Text.Encoding.ASCII.GetBytes(
            (exactHistoricalSymbols
                ? Resources.Messages.fe()
                : Resources.Messages.fE())
            + Resources.Messages.ff());
        return AmmbAtomicFileWriter.WriteAsync(
            directory + Resources.Messages.fc(),
            writer.WriteAsync,
            ct);
    }

    private static void ValidateQuote(Quote2 quote)
    {
        // A Local or Unspecified timestamp is rejected here because WriteTick converts the
        // timestamp to Eastern time as if it were UTC.
        if (quote.TimestampUtc.Kind != DateTimeKind.Utc)
            throw new InvalidDataException(Resources.Messages.fG());
        if (quote.BidPrice <= 0m
            || quote.AskPrice <= 0m
            || quote.AskPrice < quote.BidPrice)
            throw new InvalidDataException(Resources.Messages.fg());
        // Sizes are bounded to int because WriteTick stores them with checked int casts.
        if (quote.BidSize < 0
            || quote.BidSize > int.MaxValue
            || quote.AskSize < 0
            || quote.AskSize > int.MaxValue)
            throw new InvalidDataException(Resources.Messages.fH());

        // The encoded results are discarded; the calls only run the price encoding during
        // validation, before any record is written.
        EncodePrice(quote.BidPrice);
        EncodePrice(quote.AskPrice);
    }

    /// <summary>
    /// Returns false when a timestamp goes backwards or when a quote equal to an earlier one, under
    /// Quote2's equality, appears again at the same timestamp. Clearing the set whenever the
    /// timestamp changes limits duplicate detection to one timestamp at a time, so an identical
    /// quote at a later timestamp is allowed.
    /// </summary>
    private static bool IsNonDecreasing(IReadOnlyList<Quote2> ticks)
    {
        if (ticks.Count < 2)
            return true;

        var previous = ticks[0];
        var seen = new HashSet<Quote2>
        {
            previous,
        };
        for (var i = 1; i < ticks.Count; i++)
        {
            var current = ticks[i];
            if (current.TimestampUtc < previous.TimestampUtc)
                return false;
            if (current.TimestampUtc != previous.TimestampUtc)
                seen.Clear();
            if (!seen.Add(current))
                return false;

            previous = current;
        }

        return true;
    }

    private static void WriteTick(BinaryWriter writer, Quote2 tick)
    {
        var et = TimeZoneInfo.ConvertTimeFromUtc(tick.TimestampUtc, EasternTimeZone);
        // The date is packed as year×10000 + month×100 + day, so packed values sort in calendar
        // order.
        var dateInt = et.Year * 10000 + et.Month * 100 + et.Day;
        writer.Write(dateInt);
        // Milliseconds since Eastern midnight; 09:30 becomes 34,200,000, and the largest value,
        // 86,399,999, fits in an int.
        writer.Write((int)et.TimeOfDay.TotalMilliseconds);
        writer.Write(EncodePrice(tick.BidPrice));
        writer.Write(EncodePrice(tick.AskPrice));
        writer.Write(checked((int)tick.BidSize));
        writer.Write(checked((int)tick.AskSize));
        // The seventh field is always written as zero to fill the 28-byte record.
        writer.Write(0);
    }

    private static long ConvertToScaledInt(DateTime time)
    {
        var et = TimeZoneInfo.ConvertTimeFromUtc(time, EasternTimeZone);
        var dateInt = et.Year * 10000 + et.Month * 100 + et.Day;
        // Time of day stays below 86,400,000, under the 100,000,000 multiplier, so the date and
        // time parts never overlap and the values sort chronologically; 09:30 adds 34,200,000 to
        // the scaled date.
        return dateInt * 100_000_000L
            + (int)et.TimeOfDay.TotalMilliseconds;
    }

    /// <summary>
    /// On success returns the record count and the byte offset of the first record with failure
    /// null; otherwise returns null with failure holding the reason.
    /// </summary>
    private static (long RecordCount, long DataOffset)? TryReadValidRecordRegion(
        string path,
        out string? failure)
    {
        failure = null;
        try
        {
            using var reader = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);
            using var header = new BinaryReader(reader);

            AmmbStreamHeader stream;
            try
            {
                stream = AmmbHeaderReader.ReadStreamHeader(header);
            }
            catch (InvalidDataException exception)
                when (exception.Message.Contains(
                          "header size",
                          StringComparison.Ordinal)
                      || exception.Message.Contains(
                          "header length",
                          StringComparison.Ordinal))
            {
                return TryInvalid(
                    "Truncated quote-tick header.",
                    out failure);
            }
            catch (InvalidDataException exception)
            {
                return TryInvalid(exception.Message, out failure);
            }

            if (stream.Version != 2)
                return TryInvalid(
                    "Truncated quote-tick header.",
                    out failure);

            var recordCount = stream.RecordCount;
            if (stream.PriceDivisor != PriceDivisor)
                return TryInvalid(
                    "Quote tick header price divisor is unsupported.",
                    out failure);
            if (stream.RecordType != 3)
                return TryInvalid(
                    "Quote tick file record type differs from header.",
                    out failure);
            if (stream.Timeframe != 2)
                return TryInvalid(
                    "Quote tick file record type differs from header.",
                    out failure);

            var providerBytes =
                System.Text.Encoding.ASCII.GetBytes("alpaca");
            // The 14 reserved bytes must be the ASCII provider name followed only by zero bytes.
            if (stream.Reserved.Length != 14)
                return TryInvalid(
                    "Quote tick reserved provider is not Alpaca.",
                    out failure);
            if (!stream.Reserved
                    .AsSpan(0, providerBytes.Length)
                    .SequenceEqual(providerBytes))
                return TryInvalid(
                    "Quote tick reserved provider is not Alpaca.",
                    out failure);
            if (stream.Reserved
                    .AsSpan(providerBytes.Length)
                    .IndexOfAnyExcept((byte)0) >= 0)
                return TryInvalid(
                    "Quote tick reserved provider is not Alpaca.",
                    out failure);
            if (stream.TimezoneId != Resources.Messages.Er())
                return TryInvalid(
                    "Quote tick timezone differs from the Alpaca tick contract.",
                    out failure);

            var dataOffset = stream.DataOffset;
            // The data region must be non-negative, a whole number of 28-byte records and equal to
            // the header count; for example, a 112-byte data offset in a 392-byte file leaves 280
            // bytes, which is 10 records.
            var dataBytes = reader.Length - dataOffset;
            if (dataBytes < 0)
                return TryInvalid(
                    "Quote tick record count differs from its data region.",
                    out failure);
            if (dataBytes % RecordSizeBytes != 0)
                return TryInvalid(
                    "Quote tick record count differs from its data region.",
                    out failure);
            if (dataBytes / RecordSizeBytes != recordCount)
                return TryInvalid(
                    "Quote tick record count differs from its data region.",
                    out failure);

            return (recordCount, dataOffset);
        }
        catch (IOException exception)
        {
            failure = exception.Message;
            return null;
        }
    }

    /// <summary>
    /// Sets the failure reason and returns null in one expression so each check can end in a single
    /// return statement.
    /// </summary>
    private static (long RecordCount, long DataOffset)? TryInvalid(
        string reason,
        out string? failure)
    {
        failure = reason;
        return null;
    }
}
