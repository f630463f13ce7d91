/*
 * Exercises the minute-bar file path end to end. WriteMinuteBars lays out an .ammb file by hand
 * under the folder DataPathResolver names for the Binance BTC/USD symbol, and the tests read it
 * back through the header reader, the integrity checks and BinaryBarReader. The remaining tests
 * cover merging coverage receipts into the uncovered ranges of a window, and BarConsolidator's
 * day-bounded bucketing and merging of bars with equal timestamps. Each test instance owns a fresh
 * temporary folder that Dispose deletes along with its contents.
 */
using System.Text;
using WELVORO.Core.Models;
using WELVORO.Data.Consolidation;
using WELVORO.Data.Loading;
using Xunit;

namespace WELVORO.Tests.Data;

public class AmmbBarFileTests : IDisposable
{
    private readonly string _dataFolder = Directory.CreateTempSubdirectory("welvoro-data-").FullName;
    private static readonly Symbol Btc = new("BTC/USD", AssetClass.Crypto, Market.Binance);
    private static readonly DateTime Day = new(2024, 3, 5, 0, 0, 0, DateTimeKind.Utc);

    public void Dispose() => Directory.Delete(_dataFolder, recursive: true);

    /// <summary>
    /// Minute bars in AmmbTradeBarWriter's layout: version 2, narrow records scaled by 100, the
    /// data basis in the reserved bytes and a UTC timezone id.
    /// </summary>
    private string WriteMinuteBars(params (int Minute, int Open, int High, int Low, int Close, int Volume)[] bars)
    {
        var directory = DataPathResolver.GetDataDirectory(_dataFolder, Btc, Timeframe.Minute);
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, DataPathResolver.GetFileNameStem(Btc.Ticker, Btc.AssetClass) + ".ammb");
        using var writer = new BinaryWriter(File.Create(path), Encoding.UTF8);
        // Header fields go in the order the reader expects them; the record count written below
        // must match the records that follow, which TruncatedFileIsRefused relies on breaking.
        writer.Write("AMMB"u8.ToArray());
        writer.Write((ushort)2);
        writer.Write((uint)bars.Length);
        // Stored prices are integers divided by this divisor, so 10075 reads back as 100.75.
        writer.Write(100u);
        writer.Write((ushort)3);
        writer.Write((byte)BinaryBarReader.BarType.Trade);
        writer.Write((byte)AmmbBarFileTimeframe.Minute);
        AmmbEmbeddedDataBasis.Write(writer, CryptoDataPaths.GetBinanceDataBasis("global", 1), 14);
        writer.Write("UTC"u8.ToArray());
        foreach (var bar in bars)
        {
            // Each record starts with its date as a yyyyMMdd integer matching Day, then the time
            // of day in milliseconds, so minute 570 is 34,200,000 ms, 09:30 UTC.
            writer.Write(20240305);
            writer.Write(bar.Minute * 60_000);
            // Five 32-bit fields follow, making each record 28 bytes.
            foreach (var field in new[] { bar.Open, bar.High, bar.Low, bar.Close, bar.Volume })
                writer.Write(field);
        }
        return path;
    }

    [Fact]
    public async Task StoredMinuteBarsReadBackForABacktest()
    {
        var path = WriteMinuteBars((570, 10050, 10100, 10000, 10075, 300), (571, 10075, 10080, 10070, 10070, 200), (572, 10070, 10090, 10060, 10090, 100));

        Assert.True(AmmbFileIntegrity.RequireUsableForRead(path, null));
        var header = AmmbHeaderReader.Read(path);
        Assert.Equal((3u, 100u, "UTC"), (header.RecordCount, header.PriceDivisor, header.TimezoneId));
        Assert.Equal((Day.AddMinutes(570), Day.AddMinutes(572)), BinaryBarReader.GetTimestampRange(path));

        var bars = new List<Bar>();
        // The window 571..572 keeps both its bounds: the 09:30 bar is left out and the 09:31 and
        // 09:32 bars come back.
        await foreach (var bar in BinaryBarReader.ReadBarsAsync(Btc, path, Day.AddMinutes(571), Day.AddMinutes(572), TimeZoneInfo.Utc))
            bars.Add(bar);
        Assert.Equal(2, bars.Count);
        // Prices come back divided by 100, while volume is not scaled.
        Assert.Equal((Day.AddMinutes(571), 100.75m, 100.80m, 100.70m, 100.70m, 200L),
            (bars[0].Timestamp, bars[0].Open, bars[0].High, bars[0].Low, bars[0].Close, bars[0].Volume));
        Assert.Equal(Timeframe.Minute, bars[1].Timeframe);
    }

    [Fact]
    public void TruncatedFileIsRefused()
    {
        var path = WriteMinuteBars((570, 10050, 10100, 10000, 10075, 300), (571, 10075, 10080, 10070, 10070, 200));
        // Cutting 10 bytes leaves the second 28-byte record partial while the header still
        // promises two records.
        using (var stream = new FileStream(path, FileMode.Open))
            stream.SetLength(stream.Length - 10);

        Assert.False(AmmbFileIntegrity.ValidatePhysicalIntegrity(path, out _));
        Assert.False(BinaryBarReader.IsValidBinaryFile(path));
    }

    [Fact]
    public void UncoveredRangesAreTheGapsBetweenReceipts()
    {
        // The receipts overlap and are unsorted: [10,29] and [20,49] merge into [10,49], and
        // [60,120] reaches past the window's end.
        var receipts = new[]
        {
            new MarketDataCoverageReceipt(Day.AddTicks(10), Day.AddTicks(29), 5, Day, Day.AddDays(1)),
            new MarketDataCoverageReceipt(Day.AddTicks(60), Day.AddTicks(120), 5, Day, Day.AddDays(1)),
            new MarketDataCoverageReceipt(Day.AddTicks(20), Day.AddTicks(49), 5, Day, Day.AddDays(1)),
        };

        var missing = MarketDataCoverage.GetUncoveredRanges(Day, Day.AddTicks(99), receipts);

        // Ranges are inclusive in ticks, so the gaps in [0,99] are [0,9] and [50,59]; with no
        // receipts the whole window is uncovered.
        Assert.Equal([new(Day, Day.AddTicks(9)), new(Day.AddTicks(50), Day.AddTicks(59))], missing);
        Assert.Equal([new MarketDataCoverageRange(Day, Day.AddTicks(99))], MarketDataCoverage.GetUncoveredRanges(Day, Day.AddTicks(99), []));
    }

    [Fact]
    public void TheShortLastBucketOfADayClosesAtTheDayRestart()
    {
        var completed = new List<Bar>();
        // Five-hour buckets counted from midnight start at 0, 5, 10, 15 and 20 hours, so the last
        // bucket of a day spans only four hours.
        var consolidator = new BarConsolidator(Timeframe.Hours(5));
        consolidator.BarConsolidated += completed.Add;

        consolidator.Update(new Bar(Btc, Day.AddHours(21), 10m, 11m, 9m, 10m, 5, Timeframe.Minute));
        // 00:30 the next day lies past midnight, which closes the 20:00 bucket holding the 21:00
        // bar and opens a new bucket at the next midnight rather than at 01:00.
        consolidator.Update(new Bar(Btc, Day.AddHours(24.5), 20m, 21m, 19m, 20m, 7, Timeframe.Minute));

        Assert.Equal((Day.AddHours(20), 5L), (Assert.Single(completed).Timestamp, completed[0].Volume));
        Assert.Equal(Day.AddDays(1), consolidator.WorkingBar!.Timestamp);
    }

    [Fact]
    public void QuoteBarsOfTheSameMinuteMergeTheirBidAskSidecars()
    {
        static Bar Quote(decimal open, decimal high, decimal low, decimal close) =>
            new(Btc, Day, open, high, low, close, 5, Timeframe.Minute,
                sourceBidAsk: new BarBidAsk(open, high, low, close, 2, open + 1m, high + 1m, low + 1m, close + 1m, 3));
        var consolidator = new BarConsolidator(Timeframe.Hours(1));

        // Both quote bars carry Day as their timestamp, so they fall into the same hourly bucket.
        consolidator.Update(Quote(10m, 12m, 9m, 11m));
        consolidator.Update(Quote(10.5m, 11m, 10m, 10.5m));

        // On equal timestamps the later bar gives the open and the close, and both give the range.
        var merged = consolidator.WorkingBar!;
        Assert.Equal((10.5m, 12m, 9m, 10.5m, 10L), (merged.Open, merged.High, merged.Low, merged.Close, merged.Volume));
        // Bid and ask sizes add up (2+2 and 3+3). Each side keeps the later bar's open and close
        // and the combined high and low, so the ask high of 13 and the ask low of 10 both come
        // from the first bar.
        Assert.Equal(new BarBidAsk(10.5m, 12m, 9m, 10.5m, 4, 11.5m, 13m, 10m, 11.5m, 6), merged.SourceBidAsk);
    }
}
