/*
 * Exercises the parts that keep a live broker view current: OrderTags parsing of session labels,
 * PositionCache merging live updates with reconcile snapshots under an owner epoch, and
 * OrderSyncTracker dropping orders that have ended. Each cache gets its live updates first and a
 * reconcile reply after, and the assertions read the merged view, so the order of calls is part of
 * what is tested.
 */
using App.Conversion;
using OpenAPI.Net;
using Xunit;

namespace WELVORO.Tests.ApiFragments;

public class LiveBrokerViewTests
{
    private static readonly DateTime T0 = new(2026, 1, 5, 14, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Only id, update timestamp and open or closed status are set; the status decides whether the
    /// cache drops the position.
    /// </summary>
    private static ProtoOAPosition Position(long id, long updated, bool closed = false) => new()
    {
        PositionId = id,
        UtcLastUpdateTimestamp = updated,
        PositionStatus = closed ? ProtoOAPositionStatus.PositionStatusClosed : ProtoOAPositionStatus.PositionStatusOpen
    };

    [Fact]
    public void SessionLabelsCarryAPositiveIdBetweenThePrefixAndTheNextDash()
    {
        // The live position matcher binds a broker position to a session only through such a label.
        Assert.Equal(12, OrderTags.ParseSuffixId("MS-12-buy"));
        Assert.Equal(7, OrderTags.ParseSuffixId("WELVORO-7-x"));
        // Id 0 is not positive, so nothing is parsed.
        Assert.Null(OrderTags.ParseSuffixId("MS-0-x"));
        // With no dash after the number the label is refused, unless requireDelimiter is false as
        // on the next line.
        Assert.Null(OrderTags.ParseSuffixId("MS-12"));
        Assert.Equal(12, OrderTags.ParseSuffixId("MS-12", requireDelimiter: false));
        Assert.True(OrderTags.IsSessionLabel("MS-3-sell"));
        // The shape matches, but RISK is not a session prefix; MS and WELVORO are accepted above.
        Assert.False(OrderTags.IsSessionLabel("RISK-3-x"));
        Assert.False(OrderTags.IsSessionLabel(null));
    }

    [Fact]
    public void PositionViewDropsStaleEpochsAndClosedPositionsAndKeepsNewerLiveUpdatesOverASnapshot()
    {
        var cache = new PositionCache();
        Assert.True(cache.ShouldApplyUpdate(Position(1, 100), T0, ownerEpoch: 2));
        // Epoch 1 is below the epoch 2 already applied, so the update is dropped even though its
        // timestamp 200 is newer than 100.
        Assert.False(cache.ShouldApplyUpdate(Position(1, 200), T0, ownerEpoch: 1));

        // A snapshot observed before the live update keeps the newer live copy on top.
        var snapshot = new ProtoOAReconcileRes();
        snapshot.Position.Add(Position(1, 50));
        snapshot.Position.Add(Position(2, 60));
        // The snapshot is dated one second before the live update at T0, so position 1 keeps
        // timestamp 100 from the live copy rather than 50 from the snapshot; position 2 comes only
        // from the snapshot.
        var view = cache.ReconcilePositions(snapshot, T0.AddSeconds(-1), ownerEpoch: 2);
        Assert.Equal(new long[] { 1, 2 }, view.Select(p => p.PositionId));
        Assert.Equal(100, view[0].UtcLastUpdateTimestamp);

        // A close removes the position, and nothing later revives it.
        Assert.True(cache.ShouldApplyUpdate(Position(2, 70, closed: true), T0.AddSeconds(1), ownerEpoch: 2, sequence: 5));
        // Sequence 6 and timestamp 80 are both later than the close, yet the open update is still
        // refused.
        Assert.False(cache.ShouldApplyUpdate(Position(2, 80), T0.AddSeconds(2), ownerEpoch: 2, sequence: 6));
        view = cache.ReconcilePositions(new ProtoOAReconcileRes(), T0.AddSeconds(-1), ownerEpoch: 2);
        Assert.DoesNotContain(view, p => p.PositionId == 2);
    }

    [Fact]
    public void OrderViewRemovesEndedOrdersAndIgnoresTheirLaterUpdates()
    {
        var tracker = new OrderSyncTracker();
        var reply = new ProtoOAReconcileRes();
        reply.Order.Add(new ProtoOAOrder { OrderId = 5, UtcLastUpdateTimestamp = 10 });
        reply.Order.Add(new ProtoOAOrder { OrderId = 6, UtcLastUpdateTimestamp = 10 });

        Assert.True(tracker.ShouldApplyOrder(new ProtoOAOrder { OrderId = 5, UtcLastUpdateTimestamp = 20 }, isActive: false, T0, epoch: 1));
        // Order 5 already ended through an inactive update, so a newer active update does not
        // bring it back.
        Assert.False(tracker.ShouldApplyOrder(new ProtoOAOrder { OrderId = 5, UtcLastUpdateTimestamp = 30 }, isActive: true, T0, epoch: 1));

        // The reply still lists order 5, but the tracker leaves it out and only order 6 remains.
        var view = tracker.ReconcileOrders(reply, _ => true, T0.AddSeconds(-1), epoch: 1);
        Assert.Equal(new long[] { 6 }, view.Select(o => o.OrderId));
    }
}
