using App.Serialization;
using WELVORO.Binance;
using Xunit;

namespace WELVORO.Tests.Binance;

public class BinanceMarketDataTests
{
    private static OrderBookUpdate Update(long firstId, long lastId, (decimal, decimal)[] bids, (decimal, decimal)[] asks) =>
        new(firstId, lastId, 1_700_000_000_000, bids, asks);

    /// <summary>
    /// The depth book buffers updates until its snapshot, applies those that follow it, deletes
    /// zero-size levels, and drops out of sync at a gap in the update ids.
    /// </summary>
    [Fact]
    public void DepthBookFollowsTheSnapshotAndStopsAtAGap()
    {
        var book = new DepthBuilder(7, 2);
        Assert.False(book.ApplyUpdate(Update(99, 101, [(100m, 2m)], [])));
        Assert.True(book.LoadSnapshot(100, [(99.5m, 1m)], [(100.5m, 0.25m), (101m, 3m)]));

        var snapshot = book.Snapshot!;
        Assert.Equal([100m, 99.5m], snapshot.Bids.Select(level => level.Price));
        Assert.Equal(1_000_000_000L, snapshot.SizeScale);
        Assert.Equal(250_000_000L, snapshot.Asks[0].Size);

        Assert.True(book.ApplyUpdate(Update(102, 102, [(100m, 0m)], [])));
        Assert.Equal(99.5m, book.Snapshot!.Bids[0].Price);

        Assert.False(book.ApplyUpdate(Update(105, 106, [(98m, 1m)], [])));
        Assert.Null(book.Snapshot);
    }

    /// <summary>
    /// An update that leaves a gap while the snapshot replays the buffer stays at the front, so the
    /// next snapshot that covers it is accepted and replays the buffer in order.
    /// </summary>
    [Fact]
    public void AGapInTheBufferWaitsAtTheFrontForTheNextSnapshot()
    {
        var book = new DepthBuilder(7, 2);
        book.ApplyUpdate(Update(101, 102, [(100m, 1m)], []));
        book.ApplyUpdate(Update(104, 105, [(100m, 2m)], []));
        book.ApplyUpdate(Update(106, 107, [(100m, 3m)], []));
        Assert.False(book.LoadSnapshot(100, [], []));

        Assert.True(book.LoadSnapshot(103, [], []));
        Assert.Equal(3 * book.Snapshot!.SizeScale, book.Snapshot.Bids[0].Size);
    }

    /// <summary>
    /// Kline volumes are stored at the finest power-of-ten scale that holds every value exactly;
    /// a value too large for it lowers the scale, and one finer than nine places is refused.
    /// </summary>
    [Fact]
    public void VolumesUseTheFinestExactScale()
    {
        Assert.Equal((123_456_789L, 1_000_000_000L), BinanceVolumeEncoding.Encode(0.123456789m));
        Assert.Equal(100_000_000L, BinanceVolumeEncoding.SelectScale([2m, 10_000_000_000.5m]));
        Assert.Throws<InvalidDataException>(() => BinanceVolumeEncoding.SelectScale([0.0000000001m]));
        Assert.Throws<InvalidDataException>(() => BinanceVolumeEncoding.Encode(1.5m, 3));
    }

    /// <summary>
    /// An ownership record whose client order id is "welvoro-" and hex digits is saved and loaded
    /// back as it was.
    /// </summary>
    [Fact]
    public async Task OwnershipRecordsAreSavedAndLoaded()
    {
        var store = new OrderOwnershipStore(Directory.CreateTempSubdirectory("welvoro-binance-").FullName, "account", "USDT");
        var symbol = new BinanceSymbol("BTCUSDT", "BTC", "USDT", "TRADING", 0.001m, 0.001m, 100m, 0.01m, 0.01m, 1_000_000m,
            0m, 0m, 0m, 5m, 0m, true, false, 5, ["LIMIT"]);
        var ownership = store.CreateOwnership("welvoro-" + Guid.NewGuid().ToString("N")[..28], symbol, "label", "comment");

        await store.SaveAsync(ownership, CancellationToken.None);

        Assert.Equal(ownership, Assert.Single(await store.LoadAllAsync(CancellationToken.None)));
    }
}
