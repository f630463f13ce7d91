/*
 * Checks three order rules through their static helpers. The first is whether a US stock order may
 * trade at a given UTC time, for a given flag pair. The second is how requested fill volume is
 * split over owned entries. The third is how a crypto pair string normalizes.
 */
using Trading;
using WELVORO.Core.LiveBroker;
using Xunit;

namespace WELVORO.Tests.InteractiveBrokers;

public class OrderRulesTests
{
    [Fact]
    public void Extended_hours_us_stock_orders_need_an_exchange_route_outside_regular_hours()
    {
        // 2025-06-02 was a Monday: 14:00 UTC is 10:00 in New York, 22:00 UTC is 18:00.
        var open = new DateTime(2025, 6, 2, 14, 0, 0, DateTimeKind.Utc);
        var evening = new DateTime(2025, 6, 2, 22, 0, 0, DateTimeKind.Utc);

        Assert.False(MarketClock.IsTradingAllowed(true, "STK", "USD", "AAPL", false, open));
        Assert.True(MarketClock.IsTradingAllowed(true, "STK", "USD", "AAPL", true, evening));
        // Outside regular hours with the fifth argument false, the call throws rather than
        // returning false, unlike the regular-hours case above.
        Assert.Throws<InvalidOperationException>(() => MarketClock.IsTradingAllowed(true, "STK", "USD", "AAPL", false, evening));
        // A null first argument yields false where the same call with true succeeded above.
        Assert.False(MarketClock.IsTradingAllowed(null, "STK", "USD", "AAPL", true, evening));
        // EnsureTradingAllowed takes no flag and throws for the evening stock order. The CASH pair
        // on the next line passes at the same moment, so the refusal depends on the security type.
        Assert.Throws<InvalidOperationException>(() => MarketClock.EnsureTradingAllowed(true, "STK", "USD", "AAPL", evening));
        MarketClock.EnsureTradingAllowed(true, "CASH", "USD", "EUR.USD", evening);
    }

    [Fact]
    public void Fill_volumes_trim_the_excess_over_the_requested_remainder_from_the_first_entries()
    {
        LiveBrokerOwnedEntry[] entries = [new(1, 500), new(2, 300)];
        var filled = new Dictionary<long, long> { [1] = 0, [2] = 0 };

        // Entries hold 500 + 300 = 800 against a request of 600, so 200 is excess. It is taken
        // from the first entry (500 → 200 trimmed, 300 kept), and the second keeps all 300, so
        // kept sums to 600.
        var (remaining, trimmed, kept) = OrderFillCalculator.ComputeFillVolumes(entries, filled, 600, []);

        Assert.Equal([500L, 300L], remaining);
        Assert.Equal([200L, 0L], trimmed);
        Assert.Equal([300L, 300L], kept);
    }

    [Fact]
    public void A_crypto_pair_normalizes_again_from_its_own_canonical_form()
    {
        // The symbol resolver hands the client "BTC/USD", which the client normalizes once more
        // before building the contract; a dash separator reads the same way.
        Assert.Equal("BTC/USD", InteractiveBrokersCryptoRules.NormalizePair(InteractiveBrokersCryptoRules.NormalizePair(" btcusd ")));
        Assert.Equal("ETH/USD", InteractiveBrokersCryptoRules.NormalizePair("eth-usd"));
    }
}
