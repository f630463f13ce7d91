using Orders;
using Xunit;

namespace WELVORO.Tests.Alpaca;

/// <summary>
/// The store AlpacaClient keeps its orders in (one file per trading endpoint and key under the data
/// folder): a bracket entry with its two legs and their fills survives a restart, fills never
/// shrink, and the legs are found again by their Alpaca ids.
/// </summary>
public sealed class AlpacaOrderLinkStoreTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("alpaca-orders-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void Bracket_entry_legs_and_fills_are_read_back_after_a_restart()
    {
        var path = Path.Combine(folder, "links.json");
        var store = new OrderLinkStore(path);
        store.RecordEntry(11, "entry-a", 7, "AAPL", 1, "bot", "");
        store.AddProtectionOrder(11, "entry-a", 7, "AAPL", 1, 12, "tp-a", "entry-a", "", "");
        store.AddProtectionOrder(11, "entry-a", 7, "AAPL", 1, 13, "sl-a", "entry-a", "", "");
        store.ApplyFill(11, 5m, false);
        store.ApplyFill(11, 10m, true);
        store.ApplyFill(11, 4m, false);

        var reopened = new OrderLinkStore(path);
        Assert.Equal(10m, reopened.GetFilledQuantity(11));
        Assert.Equal([12L, 13L], reopened.GetProtectionOrderIds(11));
        Assert.True(reopened.TryGetEntry(11, out var entry));
        Assert.Equal(("AAPL", "bot"), (entry!.Symbol, entry.Label));
        Assert.True(reopened.TryGetOrderByAlpacaId(" SL-A ", out var stop));
        Assert.Equal(13, stop!.NumericOrderId);
        Assert.True(reopened.TryGetEntryOrderId(13, out var parent));
        Assert.Equal(11, parent);
    }

    [Fact]
    public void An_unreadable_file_is_kept_aside_before_the_next_save_replaces_it()
    {
        var path = Path.Combine(folder, "links.json");
        File.WriteAllText(path, "{\"Version\":1,\"Links\":[");
        var store = new OrderLinkStore(path);
        store.RecordEntry(21, "entry-b", 7, "AAPL", 1, "bot", "");

        var kept = Assert.Single(Directory.GetFiles(folder, "links.json.corrupt.*"));
        Assert.Equal("{\"Version\":1,\"Links\":[", File.ReadAllText(kept));
        Assert.True(new OrderLinkStore(path).TryGetEntry(21, out _));
    }
}
