/*
 * Enters, prices and books orders, keeps per-bar and historical quote state, and stores stop-loss
 * and take-profit protection per position or per symbol. A continuous-roll leg is submitted,
 * registered, recorded and published, then priced from the source bid/ask or a synthetic quote,
 * margin-checked if it opens, and booked hedged or otherwise. The Begin/End quote methods set a
 * symbol and audit tuple that is null outside their bracket, and the other members read it. An
 * order must already have a positive Id before it can be filled as a roll leg.
 */
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Engine.Portfolio;
using WELVORO.Optimization;
using WELVORO.Engine.Native;
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine.Execution;

public sealed partial class OrderManager : IOrderExecutionContext
{
    private long _nextOrderId;
    private const long NoSyntheticOrderId = -1;
    private Symbol? _barSymbol;
    private OrderDirection _barDirection;

    /// <summary>
    /// Holds the group id passed to FillContinuousRollLeg only while that call runs; the finally
    /// block resets it to null even if the fill throws.
    /// </summary>
    private long? _rollLegGroupIdOverride;
    /// <summary>
    /// Set by BeginHistoricalExecutionQuote and cleared by EndHistoricalExecutionQuote, so it is
    /// non-null only between the two calls.
    /// </summary>
    private (Symbol Symbol, ExecutionQuoteAudit Audit)? _historicalExecutionQuote;
    private (Symbol Symbol, ExecutionQuoteAudit Audit)? _historicalEventFillQuote;
    private long _orderStateVersion;
    internal const int OrderBatchCapacity = 4096;
    private readonly IEventBus _eventBus;
    private readonly IPositionManager _positionManager;
    private readonly EquityCurve _equityCurve;
    private DateTime? _currentBarTime;
    private (Symbol Symbol, DateTime BarOpenTime)? _barQuoteIdentity;
    private Symbol? _currentSymbol;
    public IndexUniverse? IndexUniverse { get; set; }
    public EquitySessionCalendar? EquitySessionCalendar { get; set; }
    private bool _processingBarClose;
    private bool _barCloseSettlementSucceeded;
    private bool _barClosePositionAccountingFailed;
    private bool _historicalNativeEntryConversionAdvancedThisBar;
    private bool _barExecutionActive;
    private MarginRefusal? _currentMarginRefusal;
    /// <summary>
    /// DateTime.MinValue equals default(DateTime), so FillContinuousRollLeg treats this starting
    /// value as never having been observed.
    /// </summary>
    private DateTime _lastPositionAccountingObservationTime = DateTime.MinValue;
    private Func<Position, decimal>? _nativePositionCloseCashFlow;
    private bool _historicalQuoteExecutionRequired;
    /// <summary>
    /// Marked volatile so reads and writes of this flag are not cached or reordered across threads.
    /// </summary>
    private volatile bool _historicalQuoteOperationOpen;
    private string? _quoteExecutionFailure;
    private Func<string, string, decimal, DateTime, decimal>? _nativeCurrencyConversion;
    private Func<string, string, DateTime, NativeCurrencyConversionObservation>? _nativeCurrencyConversionObservation;
    private ulong _currentCurrencyConversionObservationSequence;
    private Action<DateTime>? _advanceNativeCurrencyConversionObservation;
    private NativePortfolioAccountingObservation? _currentPortfolioAccountingObservation;
    private ulong _currentPortfolioAccountingSequence;
    private bool _portfolioAccountingFailed;
    private Func<Symbol, DateTime, bool>? _liquidityCoverageFueled;
    private Func<Symbol, DateTime, bool>? _liquidityCoverageEligible;
    private Func<bool>? _liquidityCoverageBarCompleted;
    private bool _liquidityCoverageFinalized;
    private long _liquidityCoveredEntries;
    private long _liquidityDeferredEntries;
    private long _liquidityRejectedEntries;
    private Func<Symbol, int>? _historicalOrderBookLevelLimit;
    private Func<int, long>? _historicalOrderBookLevelNotionalCapacity;
    private BarExecutionGuard? _barExecutionGuard;
    public const string StaleRiskQuoteReason = "fresh executable entry quote is unavailable for fixed-risk sizing";

    public bool HistoricalQuoteExecutionRequired { get; set; }

    public Func<Order, string?>? HistoricalEventMarketOrderValidator { get; set; }

    /// <summary>
    /// Pair with EndHistoricalEventExecutionQuote; a second Begin before End overwrites the stored
    /// symbol and audit.
    /// </summary>
    public void BeginHistoricalEventExecutionQuote(Symbol symbol, ExecutionQuoteAudit audit)
    {
        _historicalEventFillQuote = (symbol, audit);
    }

    public void EndHistoricalEventExecutionQuote()
    {
        _historicalEventFillQuote = null;
    }

    public long OrderStateVersion => _orderStateVersion;

    public IReadOnlySet<long> SnapshotPendingNonMarketOrderIds(Symbol symbol)
    {
        // When the symbol has no orders in cpc, returns cow instead of building a new set.
        if (!cpc.TryGetValue(symbol, out var orders) || orders.Count == 0)
        {
            return cow;
        }

        // Builds a fresh set, so later changes to the symbol's orders do not alter what the caller
        // received.
        var ids = new HashSet<long>();
        foreach (var order in orders)
        {
            if (order.Type != OrderType.Market)
            {
                ids.Add(order.Id);
            }
        }

        return ids;
    }

    public bool RejectHistoricalEventMarketOrder(long orderId, string reason, DateTime rejectionTime)
    {
        // Throws when no validator is configured, before the lookup, so an unknown id also fails
        // in that case instead of returning false.
        _ = HistoricalEventMarketOrderValidator ?? throw new InvalidOperationException();
        // Returns false only for ids not found in cpd, and discards nothing.
        if (!cpd.TryGetValue(orderId, out var order))
        {
            return false;
        }

        // Only market orders can be rejected here; any other type is treated as a caller error.
        if (order.Type != OrderType.Market)
        {
            throw new InvalidOperationException($"Historical event order {orderId} is not a market order.");
        }

        DiscardOrder(order, reason, rejectionTime);
        return true;
    }

    public void BeginHistoricalExecutionQuote(Symbol symbol, ExecutionQuoteAudit audit)
    {
        _historicalExecutionQuote = (symbol, audit);
    }

    public void EndHistoricalExecutionQuote()
    {
        _historicalExecutionQuote = null;
    }

    public void InvalidateHistoricalExecutionQuote(Symbol symbol)
    {
        RemoveHistoricalQuote(symbol);
    }
    internal void RemoveHistoricalQuote(Symbol symbol)
    {
        // Drops the symbol from both crd and crc, so neither keeps a quote for it.
        crd.Remove(symbol);
        crc.Remove(symbol);
    }

    #region Public Order Entry API

    public Order FillContinuousRollLeg(Order order, decimal sourcePrice, DateTime fillTime, long? rollGroupId = null)
    {
        // Saves the observation time because FillContinuousRollOrder overwrites it with the leg's
        // fill time.
        var previousTime = _lastPositionAccountingObservationTime;
        _rollLegGroupIdOverride = rollGroupId;
        try
        {
            return FillContinuousRollOrder(order, sourcePrice, fillTime);
        }
        finally
        {
            _rollLegGroupIdOverride = null;
            // Restores only a real earlier time; if none was set, the leg's fill time stays as the
            // latest observation.
            if (previousTime != default)
            {
                _lastPositionAccountingObservationTime = previousTime;
            }
        }
    }

    private Order FillContinuousRollOrder(Order order, decimal sourcePrice, DateTime fillTime)
    {
        ArgumentNullException.ThrowIfNull(order);
        if (order.Type != OrderType.Market)
        {
            throw new ArgumentException("Continuous-roll legs must be ordinary market orders.", nameof(order));
        }
        if (sourcePrice <= 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(sourcePrice), "Continuous-roll leg requires a positive source price.");
        }
        // Rejects both default(DateTime) and any time whose Kind is not Utc, such as Local or
        // Unspecified.
        if (fillTime == default || fillTime.Kind != DateTimeKind.Utc)
        {
            throw new ArgumentException("Continuous-roll leg requires finite UTC execution data.", nameof(fillTime));
        }
        OrderLifecycleValidator.Validate(order);
        // A non-positive Id means the order was never assigned one, so it cannot be registered or
        // looked up.
        if (order.Id <= 0)
        {
            throw new InvalidOperationException("Continuous-roll legs must be entered into OrderManager first.");
        }
        ComplianceGuard(order.Symbol);
        // Set before booking so the position accounting inside BookOrder or BookHedgedOrder sees
        // the leg's own time.
        _lastPositionAccountingObservationTime = fillTime;

        var submitted = order.Submit();
        RegisterOrder(submitted);
        RecordOrderHistory(submitted);
        _eventBus.Publish(new OrderEvent(submitted, OrderStatus.Submitted));

        // With SourceBidAsk both sides equal sourcePrice; otherwise a synthetic bid and ask are
        // built around it.
        var (bid, ask) = GetSpreadModel(submitted.Symbol) == ExecutionSpreadModel.SourceBidAsk
            ? (sourcePrice, sourcePrice)
            : GetSyntheticQuote(submitted.Symbol, sourcePrice);
        // Buys take the ask and sells take the bid, then MarketExecutable derives the final price
        // from that side, direction and symbol.
        var fillPrice = MarketExecutable(submitted.IsBuy ? ask : bid, submitted.Direction, submitted.Symbol);

        // Only opening orders on symbols that require margin are checked; closing legs and other
        // symbols always go straight to booking.
        if (submitted.Intent == OrderIntent.Open
            && RequiresMarginCheck(submitted.Symbol)
            && !HasSufficientMargin(submitted, fillPrice, out var rejectionReason))
        {
            DiscardOrder(submitted, rejectionReason, fillTime);
            // Returns the order's current record found through cpg and cpf, rather than the
            // submitted value.
            return cpf[cpg[submitted.Id]];
        }

        // Symbols in Hedging mode go to BookHedgedOrder; every other accounting mode goes to
        // BookOrder.
        if (GetAccountingMode(submitted.Symbol) == PositionAccountingMode.Hedging)
        {
            BookHedgedOrder(submitted, fillPrice, fillTime);
        }
        else
        {
            BookOrder(submitted, fillPrice, fillTime);
        }

        return cpf[cpg[submitted.Id]];
    }

    public PositionProtection? GetProtectionSnapshot(Symbol symbol, long? positionId = null)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        PositionProtection? protection;
        // With a position id only cqw is read and the symbol key is not consulted; without one
        // only cqv is read.
        if (positionId.HasValue)
        {
            cqw.TryGetValue(positionId.Value, out protection);
        }
        else
        {
            cqv.TryGetValue(symbol, out protection);
        }

        // Returns a new object with the same five fields, so callers cannot change the stored
        // protection through it.
        return protection is null ? null : new PositionProtection
        {
            Symbol = protection.Symbol,
            StopLoss = protection.StopLoss,
            TakeProfit = protection.TakeProfit,
            IsLong = protection.IsLong,
            SetBarTime = protection.SetBarTime
        };
    }

    public void RestoreProtection(
        Symbol symbol,
        long? positionId,
        decimal? stopLoss,
        decimal? takeProfit,
        bool isLong,
        DateTime setBarTime,
        bool publishChange = true)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        // Passing neither price removes the stored entry and publishes a change with both levels
        // null.
        if (!stopLoss.HasValue && !takeProfit.HasValue)
        {
            if (positionId.HasValue)
            {
                cqw.Remove(positionId.Value);
            }
            else
            {
                cqv.Remove(symbol);
            }

            RefreshProtectionOrders(symbol);
            if (publishChange)
            {
                PublishProtectionChange(symbol, positionId, null, null, true, true);
            }
            return;
        }

        // Each price given is rounded to the symbol's tick before it is stored.
        var stopProtection = new PositionProtection
        {
            Symbol = symbol,
            StopLoss = stopLoss.HasValue ? RoundToTick(symbol, stopLoss.Value) : null,
            TakeProfit = takeProfit.HasValue ? RoundToTick(symbol, takeProfit.Value) : null,
            IsLong = isLong,
            SetBarTime = setBarTime
        };

        if (positionId.HasValue)
        {
            cqw[positionId.Value] = stopProtection;
        }
        else
        {
            cqv[symbol] = stopProtection;
        }

        // Protection orders are refreshed before the change is published, so listeners see orders
        // that already match.
        RefreshProtectionOrders(symbol);
        if (publishChange)
        {
            PublishProtectionChange(symbol, positionId, stopProtection.StopLoss, stopProtection.TakeProfit, false, false);
        }
    }

    public int ShiftPendingOrderPrices(Symbol symbol, Func<decimal, decimal> shift)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        ArgumentNullException.ThrowIfNull(shift);

        if (!cpc.TryGetValue(symbol, out var pendingOrders) || pendingOrders.Count == 0)
        {
            return 0;
        }

        var shifted = 0;
        // Iterates a copy because ReplacePendingOrder changes the symbol's pending collection
        // during the loop.
        foreach (var pending in pendingOrders.ToList())
        {
            var protection = pending.EntryProtection;
            // Only Absolute-mode entry protection is shifted; any other mode keeps the same
            // reference. For example, with shift p => p + 2, a stop of 98 becomes 100.
            var shiftedProtection = protection is not null && protection.Mode == EntryProtectionMode.Absolute
                ? protection with
                {
                    StopLoss = protection.StopLoss is { } stop ? shift(stop) : null,
                    TakeProfit = protection.TakeProfit is { } target ? shift(target) : null
                }
                : pending.EntryProtection;

            // Skips orders with no limit, no stop and unchanged protection, detected by reference
            // equality, since there is nothing to shift.
            if (!pending.LimitPrice.HasValue
                && !pending.StopPrice.HasValue
                && ReferenceEquals(shiftedProtection, pending.EntryProtection))
            {
                continue;
            }

            // Builds a new order with the shifted limit and stop, for example a limit of 100
            // becoming 102 with the same shift, then passes it through SupersedeOrder.
            var replacement = pending with
            {
                LimitPrice = pending.LimitPrice is { } limit ? shift(limit) : null,
                StopPrice = pending.StopPrice is { } stopPrice ? shift(stopPrice) : null,
                EntryProtection = shiftedProtection
            };
            replacement = SupersedeOrder(replacement);

            // Swaps the old order for its replacement in the pending list and in the id lookup,
            // then removes the old id from cpe.
            ReplacePendingOrder(pending, replacement);
            ReplaceOrderLookup(pending.Id, replacement);
            cpe.Remove(pending.Id);
            shifted++;
        }

        // Counts only the orders actually replaced, so orders that were skipped are not included.
        return shifted;
    }
    #endregion

    /// <summary>
    /// Fills the order at the given price and time, then executes the filled order directly using
    /// that same time.
    /// </summary>
    private WELVORO.Core.Models.Order _fillOrder(WELVORO.Core.Models.Order order, decimal price, DateTime complianceTime)
        => ExecuteMarketOrderDirectly(order.Fill(price, complianceTime), complianceTime);
}
