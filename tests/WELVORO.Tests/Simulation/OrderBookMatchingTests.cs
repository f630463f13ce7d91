/*
 * Exercises the simulated exchange's limit order book in four areas: FIFO matching, order replace,
 * cancel-reject handling in OrderManager, and PassiveOrders equivalence. FifoEngine subclasses
 * MatchingEngineFIFO only to expose GetMatches. GetMatches returns a price and quantity keyed by
 * ClOrdID, both for the aggressing order and for each resting order it fills. Orders are built as
 * day limit orders with a tick price from the instrument's conversion, then wrapped as virtual
 * orders the book holds.
 */
using welvoro.core.com.agent;
using welvoro.core.com.financial.orders;
using welvoro.core.com.financial.orders.managers;
using welvoro.core.com.financial.securities;
using welvoro.core.com.market.matching;
using welvoro.core.com.market.matching.engine;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.financial.orders;
using welvoro.model.com.financial.orders.enums;
using Xunit;

namespace WELVORO.Tests.Simulation;

public class OrderBookMatchingTests
{
    private sealed class FifoEngine : MatchingEngineFIFO
    {
        /// <summary>
        /// Each engine gets its own market and config, so tests share no book state.
        /// </summary>
        public FifoEngine(IInstrument instrument) : base(new MatchingEngineMarket(), new MatchingEngineConfig(instrument))
        {
        }

        public Dictionary<string, KeyValuePair<double, long>> Matches(IVirtualOrderSingle vos) => GetMatches(vos);
    }

    private static IVirtualOrderSingle Order(IInstrument instrument, string id, SideEnum side, long qty, double price)
    {
        // The ClOrdID set here is the key under which matches report the order.
        var nos = new NewOrderSingle(instrument, new Trader(), side, OrdTypeEnum.LIMIT, qty, price, instrument.ConvertPriceToTicks(price), TimeInForceEnum.Day, "agent-" + id)
        {
            ClOrdID = id
        };
        return new VirtualOrderSingle(nos);
    }

    [Fact]
    public void BestPriceFillsFirstThenEarliestOrderAtThatPrice()
    {
        var instrument = new Instrument { Symbol = "ABC", SecurityExchange = "NYSE@1" };
        var engine = new FifoEngine(instrument);
        engine.Book.AddOrder(Order(instrument, "worse", SideEnum.SELL, 100, 101.0));
        engine.Book.AddOrder(Order(instrument, "first", SideEnum.SELL, 100, 100.0));
        engine.Book.AddOrder(Order(instrument, "second", SideEnum.SELL, 100, 100.0));
        // A buy of 150 at 101 could reach both 100 asks and the 101 ask.
        var buy = Order(instrument, "buy", SideEnum.BUY, 150, 101.0);
        engine.Book.AddOrder(buy);

        var matches = engine.Matches(buy);

        // Trace: the 100 level fills first, "first" takes all its 100, then "second" takes the
        // remaining 50, leaving nothing for "worse". The buy is reported at the resting 100, not
        // its 101 limit.
        Assert.Equal((100.0, 150L), (matches["buy"].Key, matches["buy"].Value));
        Assert.Equal((100.0, 100L), (matches["first"].Key, matches["first"].Value));
        Assert.Equal((100.0, 50L), (matches["second"].Key, matches["second"].Value));
        Assert.False(matches.ContainsKey("worse"));
    }

    [Fact]
    public void AReplaceToANewPriceMovesTheOrderToThatLevelAndReportsIt()
    {
        var instrument = new Instrument { Symbol = "ABC", SecurityExchange = "NYSE@1" };
        var engine = new FifoEngine(instrument);
        engine.Book.AddOrder(Order(instrument, "ask", SideEnum.SELL, 100, 101.0));
        // The replace names the resting "ask" through OrigClOrdID, gives it the new id "ask2", and
        // moves its price from 101 to 100.
        var replace = new OrderReplace { OrigClOrdID = "ask", ClOrdID = "ask2", Side = SideEnum.SELL, OrderQty = 100, Price = 100.0, Instrument = instrument };

        var replaced = engine.Book.ReplaceOrder(replace);
        var buy = Order(instrument, "buy", SideEnum.BUY, 100, 100.0);
        engine.Book.AddOrder(buy);
        var matches = engine.Matches(buy);

        Assert.Equal(100.0, ((IExecutionReport)replaced.GetExecutionReport()).Price);
        // A single offer level remains, so the old 101 level was removed, not kept empty.
        Assert.Equal(1, engine.Book.Offers.Book.Count);
        // The fill is keyed by the new id "ask2".
        Assert.Equal((100.0, 100L), (matches["ask2"].Key, matches["ask2"].Value));
    }

    [Fact]
    public void ACancelRejectRebuildsTheLevelCountingAnOrderAwaitingItsAckAsPendingOnly()
    {
        var instrument = new Instrument { Symbol = "ABC", SecurityExchange = "NYSE@1" };
        var manager = new OrderManager(instrument);
        manager.AddOrder(Order(instrument, "acked", SideEnum.BUY, 10, 100.0));
        manager.AddOrder(Order(instrument, "waiting", SideEnum.BUY, 5, 100.0));
        // Only "acked" receives its new-order ack; "waiting" is never acknowledged.
        manager.ProcessNew(new ExecutionReport { ClOrdID = "acked", OrderQty = 10, LeavesQty = 10 });
        manager.CancelOrder(manager.GetOrder("acked")!, new OrderCancel());

        // The reject undoes the cancel, so "acked" counts as active again when the level is
        // rebuilt.
        manager.ProcessCancelReject(new CancelReject { OrigClOrdID = "acked", ClOrdID = "acked-cxl" });

        var level = manager.GetOrder("waiting")!.OrdersAtLevel!;
        // The level holds 10 active from "acked" and 5 pending from the unacknowledged "waiting".
        Assert.Equal((10L, 5L), (level.ActiveQty, level.PendingQty));
    }

    [Fact]
    public void PassiveOrdersAreEquivalentOnlyWhenBothHoldTheSameLevels()
    {
        var held = new PassiveOrders();
        held.SetBid(100, 5);
        var more = new PassiveOrders();
        // CopyTo gives "more" the same levels as "held", so they start out equivalent.
        held.CopyTo(more);
        Assert.True(held.IsEquivalentTo(more));

        // One extra ask level on one side is enough to make them differ.
        more.SetAsk(101, 5);

        Assert.False(held.IsEquivalentTo(more));
    }
}
