/*
 * Tests two pieces of the cTrader client. AsyncRangeSearch fetches messages over a key range
 * through a page callback, and a separate conversion turns an unrealized-PnL response into rows
 * keyed by position. The page stubs depend only on the requested range, so the search's splitting
 * and merging can be checked against the full set of keys.
 */
using App.Trading;
using Google.Protobuf;
using OpenAPI.Net;
using WELVORO.CTrader.Api;
using Xunit;

namespace WELVORO.Tests.CTrader;

/// <summary>
/// Rules the deal and order history and the account figures rest on.
/// </summary>
public class CTraderPagingAndPnlTests
{
    [Fact]
    public async Task HistorySearchHalvesTruncatedRangesAndRejectsConflictingRepeats()
    {
        // The server reports more data for any range wider than ten keys.
        static Task<(IReadOnlyList<ProtoOADeal> Messages, bool HasMore)> Page(long from, long to, CancellationToken _)
        {
            // Every key in the range is returned even when more is flagged, so the search has to
            // cope with repeats from overlapping pages.
            IReadOnlyList<ProtoOADeal> deals = Enumerable.Range(0, 40).Where(k => k >= from && k <= to).Select(k => new ProtoOADeal { DealId = k }).ToList();
            // A width of 10 or more is flagged as truncated. For example, 0..39 is flagged and
            // must be split until each piece is narrower.
            return Task.FromResult((deals, to - from >= 10));
        }

        var deals = await AsyncRangeSearch.SearchAsync<ProtoOADeal>(Page, d => d.DealId, null, 0, 39, "deals");
        // Sorting before the comparison checks that each of the 40 keys appears exactly once,
        // whatever order the halves were merged in.
        Assert.Equal(Enumerable.Range(0, 40).Select(k => (long)k), deals.Select(d => d.DealId).OrderBy(k => k));

        static Task<(IReadOnlyList<ProtoOADeal> Messages, bool HasMore)> Conflicting(long from, long to, CancellationToken _)
        {
            // The same deal id comes back with two different volumes, which is a conflicting
            // repeat.
            IReadOnlyList<ProtoOADeal> deals = [new ProtoOADeal { DealId = 1, Volume = 100 }, new ProtoOADeal { DealId = 1, Volume = 200 }];
            return Task.FromResult((deals, false));
        }

        await Assert.ThrowsAsync<InvalidDataException>(() => AsyncRangeSearch.SearchAsync<ProtoOADeal>(Conflicting, d => d.DealId, null, 0, 5, "deals"));
    }

    [Fact]
    public void UnrealizedPnlIsReadFromTheWireScaledByMoneyDigitsAndKeyedByPosition()
    {
        // MoneyDigits 2 scales each wire integer by 100: 12345 becomes 123.45 and -250 becomes
        // -2.50.
        var response = new CTraderGetPositionUnrealizedPnlRes { CtidTraderAccountId = 7, MoneyDigits = 2 };
        response.PositionUnrealizedPnl.Add(new CTraderPositionUnrealizedPnlEntry { PositionId = 5, GrossUnrealizedPnl = 12345, NetUnrealizedPnl = -250 });
        // This entry has position id 0, and only the entry for position 5 survives in the map.
        response.PositionUnrealizedPnl.Add(new CTraderPositionUnrealizedPnlEntry { PositionId = 0, GrossUnrealizedPnl = 1, NetUnrealizedPnl = 1 });
        var received = new CTraderGetPositionUnrealizedPnlRes();
        // A round trip through bytes makes the conversion read only what survives protobuf
        // serialization.
        received.MergeFrom(response.ToByteString());

        var observedAt = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        var rows = CTraderPositionUnrealizedPnlProtocol.ToBrokerMap(received, observedAt);

        var row = Assert.Single(rows).Value;
        Assert.Equal(5, row.PositionId);
        Assert.Equal(-2.50m, row.NetUnrealizedPnl);
        Assert.Equal(123.45m, row.GrossUnrealizedPnl);
        Assert.Equal(observedAt, row.ObservedAtUtc);
    }
}
