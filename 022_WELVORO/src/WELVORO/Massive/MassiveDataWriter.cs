/*
 * Writes per-ticker market data (daily, minute and second aggregate bars, plus trade ticks) as
 * .ammb binary files under a data folder; the core bar and tick routines are declared here as
 * partial methods. The public bar writers forward to internal cores with no coverage replacement
 * range. The static helpers pick a price scale for encoding, test whether a market-local or UTC
 * timestamp falls inside a coverage range, and pass typed index or bar writers to
 * AmmbAtomicFileWriter. Per-instance state is only the data folder, the optional logger and the
 * binary-format flag; static constants fix the record layout and price divisors.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Massive.Models;

namespace WELVORO.Massive;

/// <summary>
/// Writes Massive aggregate bars (daily, minute, second) and trade ticks into native .ammb binary files.
/// </summary>
public sealed partial class MassiveDataWriter
{
    private readonly string dataFolder;
    private readonly ILogger<MassiveDataWriter>? logger;

    private const string SourceName = "massive";
    /// <summary>
    /// The zone is resolved once when the type initialises: Windows uses its Eastern zone id, and
    /// other systems use the calendar builder's id; FindSystemTimeZoneById throws if the id is
    /// unknown, which fails type initialisation.
    /// </summary>
    private static readonly TimeZoneInfo MarketZone = TimeZoneInfo.FindSystemTimeZoneById(OperatingSystem.IsWindows() ? "Eastern Standard Time" : MassiveMarketCalendarBuilder.MarketTimeZoneId);

    private const int FormatVersion = 112;
    private const int TimestampSize = 8;
    private const int RecordSize = 108;

    /// <summary>
    /// A divisor of 10,000 keeps four decimal places, so 12.3456 is stored as 123456.
    /// </summary>
    private const uint PriceDivisor = 10_000;
    private const uint MicroDivisor = 1_000_000;
    private static readonly PriceScale DefaultScale = new(PriceDivisor, false);
    /// <summary>
    /// ComputeScale returns NoScale for any price that doesn't round exactly to four decimals, and
    /// IsStandardScale accepts it as the only non-10,000 scale.
    /// </summary>
    private static readonly PriceScale NoScale = new(MicroDivisor, false);

    private const int HashSize = 32;
    private const int ByteAlignment = 6;
    private const int ChecksumSize = 20;

    private const byte FormatFlag = 1;

    private static readonly uint[] LookupTable;

    private bool binaryFormatEnabled = true;

    public bool WriteBinaryFormat { get => binaryFormatEnabled; set => binaryFormatEnabled = value; }

    /// <summary>
    /// A null folder throws ArgumentNullException; the logger may be omitted.
    /// </summary>
    public MassiveDataWriter(string dataFolder, ILogger<MassiveDataWriter>? logger = null) { ArgumentNullException.ThrowIfNull(dataFolder); this.dataFolder = dataFolder; this.logger = logger; }

    /// <summary>Writes daily aggregate bars to the per-ticker daily .ammb file.</summary>
    public Task WriteDailyBarsAsync(string ticker, AssetClass assetClass, IEnumerable<MassiveAggregateBar> bars, CancellationToken cancellationToken = default) =>
        WriteBarsAsync(ticker, assetClass, bars, null, cancellationToken);
    internal partial Task WriteBarsAsync(string ticker, AssetClass assetClass, IEnumerable<MassiveAggregateBar> bars, MarketDataCoverageRange? replacement, CancellationToken cancellationToken);

    /// <summary>Writes minute aggregate bars to the per-ticker minute .ammb file.</summary>
    public Task WriteMinuteBarsAsync(string ticker, AssetClass assetClass, IEnumerable<MassiveAggregateBar> bars, CancellationToken cancellationToken = default) =>
        WriteMinuteBarsCoreAsync(ticker, assetClass, bars, null, cancellationToken);
    internal partial Task WriteMinuteBarsCoreAsync(string ticker, AssetClass assetClass, IEnumerable<MassiveAggregateBar> bars, MarketDataCoverageRange? replacement, CancellationToken cancellationToken);

    /// <summary>Writes second aggregate bars to the per-ticker second .ammb file.</summary>
    public Task WriteSecondBarsAsync(string ticker, AssetClass assetClass, IEnumerable<MassiveAggregateBar> bars, CancellationToken cancellationToken = default) =>
        WriteBarsWithReplaceAsync(ticker, assetClass, bars, null, cancellationToken, null);
    /// <summary>
    /// Among the bar cores, only this one takes a before-replace hook; WriteSecondBarsAsync passes
    /// null for both the hook and the replacement range.
    /// </summary>
    internal partial Task WriteBarsWithReplaceAsync(string ticker, AssetClass assetClass, IEnumerable<MassiveAggregateBar> bars,
        Func<string, CancellationToken, Task>? beforeReplaceAsync, CancellationToken cancellationToken, MarketDataCoverageRange? replacement = null);

    private partial Task WriteBarsInternalAsync(string ticker, AssetClass assetClass, IEnumerable<MassiveAggregateBar> bars, CancellationToken cancellationToken, MarketDataCoverageRange? replacement);

    /// <summary>
    /// The overloads differ only by key type (int date key or long timestamp) and value type
    /// (bucket or encoded bar).
    /// </summary>
    private static partial Task WriteIntKeyedFileAsync(string path, SortedDictionary<int, BarBucket> entries, CancellationToken cancellationToken, MarketDataCoverageRange? replacement);
    private static partial Task WriteIntKeyedFileAsync(string path, SortedDictionary<long, BarBucket> entries, CancellationToken cancellationToken, MarketDataCoverageRange? replacement);
    private static partial Task WriteIntKeyedFileAsync(string path, SortedDictionary<long, EncodedBar> entries, CancellationToken cancellationToken, MarketDataCoverageRange? replacement);

    /// <summary>
    /// Returns false for a null range. dateKey is read as yyyymmdd, so 20240315 with 34,200,000 ms
    /// gives 2024-03-15 09:30; unless isUtc is set, that time is treated as market-local and
    /// converted before the range check.
    /// </summary>
    private static bool IsWithinCoverageDate(MarketDataCoverageRange? range, int dateKey, int msFromMidnight, bool isUtc = false)
    {
        if (range == null) return false;
        // A dateKey whose month or day is out of range makes the DateTime constructor throw
        // ArgumentOutOfRangeException.
        var time = new DateTime(dateKey / 10000, dateKey / 100 % 100, dateKey % 100).AddMilliseconds(msFromMidnight);
        if (isUtc) return IsWithinCoverageRange(range, time);
        // Market-local times more than a day outside the range cannot fall inside it after conversion.
        if (time.Ticks < range.FromUtc.Ticks - TimeSpan.TicksPerDay) return false;
        if (time.Ticks > range.ToUtc.Ticks + TimeSpan.TicksPerDay) return false;
        // Local times that are repeated or skipped by a daylight-saving change are rejected rather
        // than converted, so such a timestamp is never counted as covered.
        if (MarketZone.IsAmbiguousTime(time) || MarketZone.IsInvalidTime(time)) return false;
        return IsWithinCoverageRange(range, TimeZoneInfo.ConvertTimeToUtc(time, MarketZone));
    }
    private static bool IsWithinCoverageRange(MarketDataCoverageRange? range, DateTime time)
    {
        // Both ends of the range are inclusive.
        if (range != null) return time >= range.FromUtc && time <= range.ToUtc;
        return false;
    }

    /// <summary>
    /// The daily index stores a fixed symbol literal instead of the ticker.
    /// </summary>
    private static Task WriteIntIndexFileAsync(string path, SortedDictionary<int, BarBucket> entries, CancellationToken cancellationToken)
    {
        var content = new IndexFileContent();
        content.EntriesByKey = entries;
        content.SymbolBytes = Encoding.UTF8.GetBytes("xAMMDDailysm");
        // The content's write method is passed as the callback that produces the file body at the
        // given path.
        return AmmbAtomicFileWriter.WriteAsync(path, content.WriteIndexedDailyAsync, cancellationToken);
    }

    private static Task WriteLongIndexFileAsync(string path, string symbol, SortedDictionary<long, BarBucket> entries, CancellationToken cancellationToken)
    {
        var writer = new Int64KeyedWriter();
        writer.EntriesByTimestamp = entries;
        writer.SymbolBytes = Encoding.UTF8.GetBytes(symbol);
        return AmmbAtomicFileWriter.WriteAsync(path, writer.WriteIndexedLongAsync, cancellationToken);
    }

    /// <summary>
    /// beforeReplaceAsync, which may be null, is passed unchanged to AmmbAtomicFileWriter along
    /// with the bar writer.
    /// </summary>
    private static Task WriteTickFileWithHookAsync(string path, string symbol, SortedDictionary<long, EncodedBar> bars, Func<string, CancellationToken, Task>? beforeReplaceAsync, CancellationToken cancellationToken)
    {
        var writer = new BarFileWriter();
        writer.BarsByTimestamp = bars;
        writer.SymbolBytes = Encoding.UTF8.GetBytes(symbol);
        return AmmbAtomicFileWriter.WriteAsync(path, writer.WriteBarsAsync, beforeReplaceAsync, cancellationToken);
    }

    /// <summary>
    /// Every exception from the existence check or the delete is swallowed, so a file that can't be
    /// removed is left silently.
    /// </summary>
    private static void DeleteFileIfExists(string path) { try { if (File.Exists(path)) { File.Delete(path); } } catch { } }
    /// <summary>
    /// The checks run in order (divisor, then encoded scale, then expected scale), and the first
    /// mismatch throws InvalidDataException naming the file path.
    /// </summary>
    private static void ValidateScale(string path, uint divisor, byte encodedScale, byte expectedScale, byte fileScale, byte fileExpectedScale)
    {
        if (divisor != PriceDivisor) throw CreateFormatException(path, $"non-standard decimal divisor {divisor}");
        if (encodedScale != fileScale) throw CreateFormatException(path, $"decimal scale mismatch encoded={encodedScale}");
        if (expectedScale != fileExpectedScale) throw CreateFormatException(path, $"decimal scale mismatch expected={expectedScale}");
    }
    private static InvalidDataException CreateFormatException(string path, string detail) => new($"AMMB file {path} " + detail);

    public partial Task WriteTradeTicksAsync(string ticker, AssetClass assetClass, IEnumerable<MassiveTradeTick> ticks, CancellationToken cancellationToken = default);

    /// <summary>
    /// Any scale with divisor 10,000 passes whether or not it is wide; any other divisor passes
    /// only when it equals NoScale.
    /// </summary>
    private static bool IsStandardScale(PriceScale scale)
    {
        if (scale.Divisor != PriceDivisor) return scale == NoScale;
        return true;
    }

    /// <summary>
    /// Returns NoScale at the first price with more than four decimals (1.23456 stops the scan).
    /// Otherwise the scale is marked wide once any price lies outside the int32 range after
    /// scaling: 214748.3647 × 10,000 is int.MaxValue and −214748.3648 × 10,000 is int.MinValue, so
    /// 250000.5 sets Wide.
    /// </summary>
    private static PriceScale ComputeScale(IEnumerable<decimal> prices, PriceScale scale, CancellationToken cancellationToken)
    {
        // An input that is already NoScale returns at once without scanning.
        if (scale == NoScale) return scale;
        foreach (var price in prices)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (decimal.Round(price, 4) != price) return NoScale;
            // Once the scale is wide, the range test is skipped, but the scan continues because a
            // later price can still force NoScale.
            if (scale.Wide) continue;
            if (price < -214748.3648m || price > 214748.3647m) scale.Wide = true;
        }
        return scale;
    }

    /// <summary>
    /// Unlike WriteTradeTicksAsync, which takes any enumerable, this method needs an indexed list
    /// of ticks.
    /// </summary>
    public partial Task AppendTradeTicksAsync(string ticker, AssetClass assetClass, IReadOnlyList<MassiveTradeTick> ticks, CancellationToken cancellationToken = default);

    private partial Task WriteTradeTickFileAsync(string path, string symbol, IReadOnlyList<MassiveTradeTick> ticks, CancellationToken cancellationToken);

    private static partial Task WriteTradeTickBatchAsync(string path, IReadOnlyList<MassiveTradeTick> ticks, long key, PriceScale scale, CancellationToken cancellationToken);
}
