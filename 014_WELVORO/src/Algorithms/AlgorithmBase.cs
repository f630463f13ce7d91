using WELVORO.Core.Models;
using WELVORO.Engine;

namespace WELVORO.Algorithms;

/// <summary>
/// Base class of built-in and plugin algorithms. The engine calls it through
/// <see cref="IAlgorithm"/>; subclasses override the protected hooks and trade through the
/// order helpers, which act on the execution context handed in by <see cref="Initialize"/>.
/// </summary>
public abstract class AlgorithmBase : IAlgorithm
{
    private IAlgorithmExecutionContext? _engine;

    /// <summary>
    /// The execution context of the current run. Reading it before <see cref="Initialize"/>
    /// throws, because an algorithm cannot trade outside a run.
    /// </summary>
    protected IAlgorithmExecutionContext Engine =>
        _engine ?? throw new InvalidOperationException("The algorithm has not been initialized by an engine.");

    /// <summary>The run's primary instrument.</summary>
    protected Symbol PrimaryInstrument => Engine.PrimaryInstrument;

    /// <summary>Share of the portfolio given to this algorithm; 1 unless the host sets it.</summary>
    public decimal PortfolioWeight { get; set; } = 1m;

    /// <summary>Smallest order size in lots, set by <see cref="ConfigurePortfolioSizingGrid"/>.</summary>
    public decimal MinimumLots { get; private set; }

    /// <summary>Order size increment in lots, set by <see cref="ConfigurePortfolioSizingGrid"/>.</summary>
    public decimal LotStep { get; private set; }

    /// <summary>Largest order size in lots, set by <see cref="ConfigurePortfolioSizingGrid"/>.</summary>
    public decimal MaximumLots { get; private set; }

    /// <summary>Whether the algorithm may trade outside regular hours; off unless overridden.</summary>
    public virtual bool AllowExtendedHoursTrades => false;

    /// <summary>Chart indicators the algorithm declares for the UI; none unless overridden.</summary>
    public virtual IEnumerable<ChartIndicatorDefinition> ChartIndicators => [];

    public bool SkipIndicatorUpdateInOnBar { get; set; }

    /// <summary>
    /// Converts the broker's quantity grid into lots. For example, 100 units per lot with a
    /// minimum of 1,000, a step of 100 and a maximum of 1,000,000 units gives 10, 1 and 10,000.
    /// </summary>
    public void ConfigurePortfolioSizingGrid(
        OrderQuantityUnit quantityUnit,
        decimal unitsPerLot,
        decimal minimumQuantity,
        decimal quantityStep,
        decimal maximumQuantity)
    {
        MinimumLots = minimumQuantity / unitsPerLot;
        LotStep = quantityStep / unitsPerLot;
        MaximumLots = maximumQuantity / unitsPerLot;
    }

    public void Initialize(IAlgorithmExecutionContext context)
    {
        _engine = context ?? throw new ArgumentNullException(nameof(context));
        OnInit();
    }

    /// <summary>Called once per run, after the context is set and before the first bar.</summary>
    protected virtual void OnInit()
    {
    }

    /// <summary>Called with every completed bar of the run's instruments.</summary>
    protected virtual void OnData(Bar bar)
    {
    }

    public virtual void OnStart()
    {
    }

    public void OnBar(Bar bar)
    {
        if (!SkipIndicatorUpdateInOnBar)
            UpdateIndicatorsForBar(bar);
        OnData(bar);
    }

    public virtual void OnData(DataSlice slice)
    {
    }

    public virtual void OnEnd()
    {
    }

    public virtual void OnTick(Tick tick)
    {
    }

    public virtual void OnError(Exception exception)
    {
    }

    public virtual void OnWarmupComplete()
    {
    }

    public virtual void UpdateIndicatorsForBar(Bar bar)
    {
    }

    /// <summary>Whether the symbol has an open position.</summary>
    protected bool HasPosition(Symbol symbol) => !Engine.Positions.GetPosition(symbol).IsFlat;

    /// <summary>Whether the symbol's open position is long.</summary>
    protected bool IsLong(Symbol symbol) => Engine.Positions.GetPosition(symbol).IsLong;

    /// <summary>
    /// Submits a market entry for a quantity in the instrument's native units (not lots), at the
    /// context's current time.
    /// </summary>
    protected Order MarketOrderNative(
        Symbol symbol,
        decimal quantity,
        OrderDirection direction,
        EntryProtection entryProtection,
        string? label = null)
    {
        ArgumentNullException.ThrowIfNull(entryProtection);
        return Engine.Orders.SubmitOrder(Order.Market(
            symbol,
            quantity,
            direction,
            Engine.CurrentTime,
            OrderIntent.Entry,
            label: label,
            entryProtection: entryProtection));
    }

    /// <summary>
    /// Closes the symbol's whole open position with a market exit; does nothing when flat.
    /// </summary>
    protected Order? Liquidate(Symbol symbol, string? label = null)
    {
        var position = Engine.Positions.GetPosition(symbol);
        if (position.IsFlat)
            return null;

        return Engine.Orders.SubmitOrder(Order.Market(
            symbol,
            Math.Abs(position.Quantity),
            position.IsLong ? OrderDirection.Sell : OrderDirection.Buy,
            Engine.CurrentTime,
            OrderIntent.Exit,
            label: label));
    }
}
