/*
 * Checks that two simulated clients built on the same seed, after being asked about days 0 to 29,
 * hold equal buy targets, sell targets and next dividends.
 */
using welvoro.core.com.ExternalRPCMarket;
using Xunit;

namespace WELVORO.Tests.Simulation;

public class SimulatedRpcClientTests
{
    private static List<(object, object, object)> Days(int seed)
    {
        var client = new SimulatedRCPClient(new Random(seed));
        for (var day = 0; day < 30; day++)
        {
            // The result is ignored; only what Data holds afterwards is compared.
            client.HasDataForDay(day);
        }
        return client.Data.Values.Select(d => (d["BuyTarget"], d["SellTarget"], d["NextDividend"])).ToList();
    }

    [Fact]
    public void TheSameSeedGivesTheSameTargetsAndDividends()
    {
        Assert.Equal(Days(42), Days(42));
    }
}
