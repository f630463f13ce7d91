/*
 * Exercises the two order state stores against real files in temporary folders. OrderLinkStore
 * must write links, protection order ids, in-flight orders and follow-ups so that a fresh instance
 * loads them back. It must also throw on a truncated file. OwnershipStore must round-trip an
 * ownership record and refuse a file whose name no longer matches the client order id it holds.
 */
using Trading;
using Xunit;

namespace WELVORO.Tests.InteractiveBrokers;

public class OrderStateFilesTests
{
    [Fact]
    public void Links_in_flight_orders_and_follow_ups_survive_a_reload_of_the_state_file()
    {
        // A new GUID folder per test keeps runs apart; the folder does not exist yet, and the
        // store's first write must still succeed.
        var path = Path.Combine(Path.GetTempPath(), "ib-state-" + Guid.NewGuid().ToString("N"), "links.json");
        var sink = new OrderLinkStore(path);
        sink.UpsertLink(101, 265598, 1, "entry", "note");
        sink.AddProtectionOrderId(101, 265598, 1, 102);
        sink.UpsertInFlight("CE00AABBCCDDEEFF0011", 265598, "place");
        sink.SetFollowUp(new CloseOrder(201, 265598, 2, null, [], DateTime.UtcNow.Ticks));

        var reloaded = new OrderLinkStore(path);
        reloaded.Load();

        Assert.True(reloaded.TryGetLink(101, out var link));
        Assert.Equal(265598, link.Conid);
        Assert.Equal([102L], reloaded.GetProtectionOrderIds(101));
        Assert.Equal("CE00AABBCCDDEEFF0011", reloaded.FindInFlightByConid(265598)?.ClientOrderId);
        Assert.Equal(201, Assert.Single(reloaded.GetFollowUpsByConid(265598)).CloseOrderId);

        // The removal is made on the reloaded instance and must be written through, as the third
        // instance on the following lines shows.
        reloaded.RemoveFollowUp(201);
        var again = new OrderLinkStore(path);
        again.Load();
        Assert.Empty(again.GetFollowUpsByConid(null));
    }

    [Fact]
    public void A_partly_written_state_file_is_refused_rather_than_loaded_empty_and_overwritten()
    {
        var path = Path.Combine(Path.GetTempPath(), "ib-state-" + Guid.NewGuid().ToString("N"), "links.json");
        new OrderLinkStore(path).UpsertLink(101, 265598, 1, "entry", "note");
        var text = File.ReadAllText(path);
        // Keeping half the characters cuts the JSON mid-document. The constructor itself must
        // throw, so a damaged file is not read as an empty store and then overwritten.
        File.WriteAllText(path, text[..(text.Length / 2)]);

        Assert.ThrowsAny<System.Text.Json.JsonException>(() => new OrderLinkStore(path));
    }

    [Fact]
    public async Task Saved_order_ownership_loads_back_and_a_file_under_another_client_id_is_refused()
    {
        var folder = Path.Combine(Path.GetTempPath(), "ib-orders-" + Guid.NewGuid().ToString("N"));
        var store = new OwnershipStore(folder, "https://127.0.0.1:5000/v1/api", "DU1234567", true);
        var order = new OrderOwnership(1, store.Scope, "CE00AABBCCDDEEFF0011", 265598, 100, 1, 1, "entry", "note", "DAY", false, 7001);

        await store.SaveAsync(order, CancellationToken.None);
        // Assert.Equal against the saved value means every compared field must come back
        // unchanged.
        Assert.Equal(order, Assert.Single(await store.LoadAllAsync(CancellationToken.None)));

        // Single fails unless the save produced exactly one .json file anywhere under the folder.
        var saved = Directory.GetFiles(folder, "*.json", SearchOption.AllDirectories).Single();
        // The file's name now names another client order id while its content still holds the
        // original one. Loading must throw InvalidDataException rather than skip the file.
        File.Move(saved, Path.Combine(Path.GetDirectoryName(saved)!, "CE00AABBCCDDEEFF0022.json"));
        await Assert.ThrowsAsync<InvalidDataException>(() => store.LoadAllAsync(CancellationToken.None));
    }
}
