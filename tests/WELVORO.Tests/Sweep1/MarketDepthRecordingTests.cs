/*
 * Writes a day's market depth recording with MarketDepthRecordingWriter and reads it back three
 * ways: planned replay through FileMarketDepthReplaySource, raw events through
 * MarketDepthRecordingReader, and a coverage summary. A second test damages the file's end and
 * then its first block, to check how reopening for append treats each.
 */
using WELVORO.Core.MarketData;
using WELVORO.Data.MarketDepth;
using Xunit;

namespace WELVORO.Tests.Sweep1;

public class MarketDepthRecordingTests
{
    private static readonly DateOnly Day = new(2026, 3, 2);
    /// <summary>
    /// Book and trade timestamps are offsets in milliseconds from this day start.
    /// </summary>
    private static readonly long DayStart = MarketDepthRecordingFormat.DayStartUnixMilliseconds(Day);

    private static MarketDepthRecordingHeader Header() => new()
    {
        Provider = "ctrader", Symbol = "EURUSD", PriceScale = 5, TickSize = 0.00001m, Levels = 10, Date = Day
    };

    /// <summary>
    /// Every tuple but the last becomes a bid with count 2, and the last becomes the single ask
    /// with count 1.
    /// </summary>
    private static DepthSnapshot Book(long offsetMs, params (decimal Price, long Size)[] bidsThenAsk) => new()
    {
        SymbolId = 0,
        TimestampUnixMilliseconds = DayStart + offsetMs,
        Bids = bidsThenAsk[..^1].Select(level => new DepthLevel(level.Price, level.Size, 2)).ToList(),
        Asks = [new DepthLevel(bidsThenAsk[^1].Price, bidsThenAsk[^1].Size, 1)]
    };

    [Fact]
    public void RecordedBooksAndTradesReplayThroughThePlannedFileSource()
    {
        // What the manual forward test replays: a day's file under the symbol folder, planned and
        // read back as books, with the coverage the recording service summarizes.
        var folder = Directory.CreateTempSubdirectory("sweep1-depth").FullName;
        var path = MarketDepthRecordingPaths.GetFilePath(folder, Day);
        using (var writer = MarketDepthRecordingWriter.Open(path, Header()))
        {
            writer.WriteBook(Book(1_000, (1.10001m, 5), (1.10000m, 7), (1.10003m, 4)));
            writer.WriteTrade(new TradePrint
            {
                SymbolId = 0, TimestampUnixMilliseconds = DayStart + 1_500, Price = 1.10003m, Size = 3,
                Aggressor = TradeAggressor.Buy, TradeId = "t-1"
            });
            // Only the best bid changes, so a delta record is written.
            writer.WriteBook(Book(2_000, (1.10001m, 9), (1.10000m, 7), (1.10003m, 4)));
        }

        var source = FileMarketDepthReplaySource.Plan(folder, "test",
            MarketDepthRecordingFormat.FromUnixMilliseconds(DayStart), MarketDepthRecordingFormat.FromUnixMilliseconds(DayStart + 5_000));
        // The last argument caps each side at one level: the second book, written with two bids,
        // reads back with only its best bid, 1.10001 at size 9.
        var books = source.ReadBooks(source.FirstTimestampUtc!.Value, source.LastTimestampUtc!.Value, 1).ToList();

        Assert.Equal(new[] { DayStart + 1_000, DayStart + 2_000 }, books.Select(book => book.TimestampUnixMilliseconds));
        Assert.Equal(new DepthLevel(1.10001m, 9, 2), books[1].Bids.Single());
        Assert.Equal(new DepthLevel(1.10003m, 4, 1), books[1].Asks.Single());
        using var reader = MarketDepthRecordingReader.Open(path)!;
        var trade = reader.ReadEvents(null, null).Single(item => item.Kind == MarketDepthRecordKind.Trade).Trade;
        Assert.Equal((1.10003m, 3L, TradeAggressor.Buy, "t-1"), (trade.Price, trade.Size, trade.Aggressor, trade.TradeId));
        var summary = MarketDepthRecordingCoverage.Summarize(path, Day)!;
        // Three records: two books and one trade.
        Assert.Equal(3, summary.Records);
        // Coverage starts at the first record, one second after the day start.
        Assert.Equal(MarketDepthRecordingFormat.FromUnixMilliseconds(DayStart + 1_000), summary.Coverage.Single().StartUtc);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void ReopeningCutsATornTailButRefusesDamageFollowedByBlocks()
    {
        var folder = Directory.CreateTempSubdirectory("sweep1-depth-tail").FullName;
        var path = Path.Combine(folder, "tail.mdp");
        using (var writer = MarketDepthRecordingWriter.Open(path, Header()))
        {
            writer.WriteBook(Book(1_000, (1.10001m, 5), (1.10003m, 4)));
            // Flushing here puts the first book in a block of its own, so cutting the file's last
            // three bytes tears only the second book's block.
            writer.Flush();
            writer.WriteBook(Book(61_000, (1.10002m, 5), (1.10003m, 4)));
        }

        var length = new FileInfo(path).Length;
        File.WriteAllBytes(path, File.ReadAllBytes(path)[..(int)(length - 3)]);
        using (var resumed = MarketDepthRecordingWriter.Open(path, Header()))
        {
            Assert.False(resumed.CreatedNew);
            // Reopening an existing file cuts the torn tail instead of failing, which leaves one
            // record.
            Assert.True(resumed.TruncatedBytesOnOpen > 0);
        }

        using (var reader = MarketDepthRecordingReader.Open(path)!)
            Assert.Equal(1, reader.RecordCount);

        // A damaged first block with a valid one after it is not a torn tail.
        using (var writer = MarketDepthRecordingWriter.Open(path, Header()))
            writer.WriteBook(Book(121_000, (1.10004m, 5), (1.10005m, 4)));
        var bytes = File.ReadAllBytes(path);
        using (var reader = MarketDepthRecordingReader.Open(path)!)
            bytes[reader.Blocks[0].Offset + 40]++;
        File.WriteAllBytes(path, bytes);
        // Damage followed by a valid block cannot be cut as a tail, so opening for append throws.
        Assert.Throws<InvalidDataException>(() => MarketDepthRecordingWriter.Open(path, Header()));
        Directory.Delete(folder, true);
    }
}
