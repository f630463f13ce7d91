/*
 * Base for the replay logics. It carries the state the subclasses share, set from outside: the
 * passive order ladder, the replay market, an RNG seed and a parameter string. The processing
 * hooks are left abstract.
 */
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.orders;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.agent.replay.logic;
using welvoro.model.com.financial.marketdata;
using welvoro.model.com.financial.orders.managers;
using welvoro.model.com.market.matching;

namespace welvoro.core.com.agent.replay.logic;

public abstract class TickReplayLogic : IReplayLogic
{
    private AMPassiveOrders _passiveOrders;
    private ITickReplayMarket _replayMarket;
    private int _rngSeed = 0;
    private string _params = null;

    public AMPassiveOrders PassiveOrders
    {
        set => _passiveOrders = value;
        get => _passiveOrders;
    }

    public ITickReplayMarket ReplayMarket
    {
        get => _replayMarket;
        set => _replayMarket = value;
    }

    public int RngSeed
    {
        set => _rngSeed = value;
        get => _rngSeed;
    }

    public string Params
    {
        set => _params = value;
        get => _params;
    }

    /// <summary>
    /// RandFIFO reads RngSeed and Params in its init, so both should be assigned before init is
    /// called; a null Params leaves it without an RNG.
    /// </summary>
    public abstract void init();

    public abstract IOrderWrapper getNextOrderForQtyReduction(IOrderWrapper order);

    public abstract void processBookChange(long timestamp, IInstrument instrument, IOrderBook book);

    public abstract void processTimeAndSales(long timestamp, IInstrument instrument, ITimeAndSales timeAndSales);

    public abstract void processMarketEvent(long timestamp, IInstrument instrument, AMMarketEvent mEvent);
}
