/*
 * Checks how position reports from several sessions on one account collapse into a single combined
 * position, together with the ordered list of sessions that reported it.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using Xunit;

namespace WELVORO.Tests.LiveAround;

public sealed class FleetPositionAggregatorTests
{
    /// <summary>Sessions sharing an account report one position: the named sessions lead, case duplicates collapse.</summary>
    [Fact]
    public void Shared_account_reports_combine_under_the_first_named_session()
    {
        var position = new LivePositionDto { PositionId = 7, Symbol = "EURUSD" };
        // In: null, s-b, S-B, s-a. Out: S-B, s-a, null. Named ids come first, only S-B remains of
        // the two casings, and the combined position is the named sessions' object, not the null
        // session's.
        var combined = FleetPositionAggregator.CombineSharedAccountPositions(
        [
            new FleetPositionReport(null, "ctrader:live:1", "live", new LivePositionDto { PositionId = 7 }),
            new FleetPositionReport("s-b", "ctrader:live:1", "live", position),
            new FleetPositionReport("S-B", "ctrader:live:1", "live", position),
            new FleetPositionReport("s-a", "ctrader:live:1", "live", position),
        ]);

        Assert.Equal(["S-B", "s-a", null], combined.ReportedBySessionIds);
        Assert.Same(position, combined.Position);
        Assert.Equal("ctrader:live:1", combined.AccountKey);
    }

}
