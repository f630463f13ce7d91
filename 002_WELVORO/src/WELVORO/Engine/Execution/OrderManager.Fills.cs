using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using WELVORO.Engine.Portfolio;

namespace WELVORO.Engine.Execution;

/// <summary>
/// Books fills into the netting position, the trades and the account cash through the native
/// accounting, and values the accounts.
/// </summary>
public sealed partial class OrderManager : IOrderExecutionContext
{
    /// <summary>
    /// Fills the whole order at the price: the native netting transition gives the closed and
    /// opened quantities and the realized profit, the open trade is closed or reduced, a new trade
    /// opens for any opened quantity, and the cash moves by the realized profit less commission.
    /// </summary>
    private Order FillOrder(Order order, decimal price, DateTime time)
    {
        var symbol = order.Symbol;
        var position = _positionManager.GetPosition(symbol);
        var contractSize = GetContractSize(symbol);
        var signedQuantity = order.IsBuy ? order.RemainingQuantity : -order.RemainingQuantity;
        var commission = CalculateCommission(symbol, order.RemainingQuantity, price, order.IsBuy, time);
        var transition = NativeEngine.CalculateNettingPositionTransition(
            position.Quantity, position.AveragePrice, signedQuantity, price, GetLeverage(symbol), commission, contractSize);

        _positionManager.SetPosition(symbol, transition.NewSignedQuantity, transition.NewAveragePrice);
        var filled = order.Fill(price, time);
        ReplaceStoredOrder(filled);
        var realized = ConvertProfitToAccount(symbol, transition.RealizedPnl, time);
        AdjustCash(symbol, realized - commission, time);
        Publish(new OrderEvent(filled, order.Status));

        // The commission is split between the closed and the opened part by quantity.
        var closedShare = transition.ClosedQuantity == 0m ? 0m : commission * transition.ClosedQuantity / order.RemainingQuantity;
        if (transition.ClosedQuantity > 0m && _openTradesBySymbol.TryGetValue(symbol, out var open))
            CloseTrade(open, transition.ClosedQuantity, price, time, closedShare, realized, filled.Id);
        if (transition.OpenedQuantity > 0m)
            OpenTrade(filled, transition.OpenedQuantity, price, time, commission - closedShare, contractSize);
        if (transition.NewSignedQuantity == 0m)
            _positionProtections.Remove(symbol);
        _accountingMutationVersion++;
        return filled;
    }

    private void OpenTrade(Order order, decimal quantity, decimal price, DateTime time, decimal commission, decimal contractSize)
    {
        var trade = new Trade(order.Symbol, order.IsBuy ? TradeDirection.Long : TradeDirection.Short, time, price, quantity, contractSize)
        {
            EntryOrderId = order.Id,
            Tag = order.Label ?? order.Tag ?? string.Empty,
            ExecutionAccountId = GetExecutionAccountId(order.Symbol),
            AccountCurrency = GetExecutionAccountCurrency(order.Symbol)
        }.AddCommission(commission, ConvertAccountAmountToReporting(order.Symbol, commission, time));
        _openTradesBySymbol[order.Symbol] = trade;
        _tradeIndexById[trade.Id] = _trades.Count;
        _trades.Add(trade);
        ApplyEntryProtection(order, price);
        Publish(new TradeEvent(trade, true));
    }

    /// <summary>Closes the open trade, or the closed part of it when the fill only reduces it.</summary>
    private void CloseTrade(Trade open, decimal quantity, decimal price, DateTime time, decimal commission, decimal grossProfit, long exitOrderId)
    {
        Trade closed;
        if (quantity < open.Quantity)
        {
            // The remainder keeps the trade's id; the closed part becomes a trade of its own.
            var share = quantity / open.Quantity;
            var part = new Trade(open.Symbol, open.Direction, open.EntryTime, open.EntryPrice, quantity, open.ContractSize)
            {
                EntryOrderId = open.EntryOrderId,
                Tag = open.Tag,
                ExecutionAccountId = open.ExecutionAccountId,
                AccountCurrency = open.AccountCurrency,
                Commission = open.Commission * share,
                CommissionReportingCurrency = open.CommissionReportingCurrency * share
            };
            var remainder = open with
            {
                Quantity = open.Quantity - quantity,
                Commission = open.Commission - part.Commission,
                CommissionReportingCurrency = open.CommissionReportingCurrency - part.CommissionReportingCurrency
            };
            _trades[_tradeIndexById[open.Id]] = remainder;
            _openTradesBySymbol[open.Symbol] = remainder;
            closed = part.Close(price, time, commission, exitOrderId, grossProfit);
            _tradeIndexById[closed.Id] = _trades.Count;
            _trades.Add(closed);
        }
        else
        {
            closed = open.Close(price, time, commission, exitOrderId, grossProfit);
            _trades[_tradeIndexById[open.Id]] = closed;
            _openTradesBySymbol.Remove(open.Symbol);
        }

        closed = closed with
        {
            CommissionReportingCurrency = closed.CommissionReportingCurrency + ConvertAccountAmountToReporting(open.Symbol, commission, time)
        };
        _trades[_tradeIndexById[closed.Id]] = closed;
        Publish(new TradeEvent(closed));
    }

    /// <summary>Absolute levels are taken as they are; fill-relative distances are measured from the fill.</summary>
    private void ApplyEntryProtection(Order order, decimal fillPrice)
    {
        if (order.EntryProtection is not { } protection || protection.Mode == EntryProtectionMode.ExplicitlyUnprotected)
            return;
        var sign = order.IsBuy ? 1m : -1m;
        var relative = protection.Mode == EntryProtectionMode.FillRelativeDistances;
        if (protection.StopLoss is { } stop)
            SetStopLoss(order.Symbol, relative ? fillPrice - sign * stop : stop);
        if (protection.TakeProfit is { } target)
            SetTakeProfit(order.Symbol, relative ? fillPrice + sign * target : target);
    }

    /// <summary>
    /// The commission of a fill in the account currency, from the symbol's schedule through the
    /// native evaluator. Period tiers accumulate the basis of earlier fills in the same period.
    /// </summary>
    private decimal CalculateCommission(Symbol symbol, decimal quantity, decimal price, bool isBuy, DateTime time)
    {
        if (!_commissionSchedules.TryGetValue(symbol, out var schedule) || schedule.Components.Count == 0 || !schedule.IsEffectiveAt(time))
            return 0m;
        var components = schedule.Components.Select(component => component.ToNative()).ToList();
        var periodKey = schedule.AccumulationPeriod == CommissionAccumulationPeriod.CalendarMonth ? time.Year * 100 + time.Month
            : schedule.AccumulationPeriod == CommissionAccumulationPeriod.CalendarDay ? time.Year * 10000 + time.Month * 100 + time.Day
            : 0;
        if (!_commissionPeriodBases.TryGetValue((symbol, periodKey), out var prior))
            prior = new decimal[components.Count];
        var rules = _quantityRules.GetValueOrDefault(symbol);
        var lots = rules.UnitsPerLot > 0m && rules.QuantityUnit == OrderQuantityUnit.Units ? quantity / rules.UnitsPerLot : quantity;
        var commissionCurrency = _commissionCurrencies.GetValueOrDefault(symbol) ?? State(symbol).Config.AccountCurrency;
        var notional = ConvertCurrency(GetProfitCurrency(symbol), commissionCurrency, quantity * price * GetContractSize(symbol), time);
        var calculation = NativeEngine.CalculateCommissionSchedule(quantity, lots, notional, isBuy, components, prior);
        if (periodKey != 0)
            _commissionPeriodBases[(symbol, periodKey)] = prior.Zip(calculation.PeriodBasisDeltas, (basis, delta) => basis + delta).ToArray();
        return ConvertCurrency(commissionCurrency, State(symbol).Config.AccountCurrency, calculation.Amount, time);
    }

    /// <summary>Restores a recovered position without a fill: the position and its open trade at the entry price.</summary>
    public void InjectRecoveredPosition(Symbol symbol, decimal signedQuantity, decimal entryPrice, DateTime entryTime)
    {
        if (signedQuantity == 0m)
            throw new ArgumentOutOfRangeException(nameof(signedQuantity), "A recovered position cannot be flat.");
        if (!_positionManager.GetPosition(symbol).IsFlat)
            throw new InvalidOperationException($"{symbol} already holds a position.");
        _positionManager.SetPosition(symbol, signedQuantity, entryPrice);
        var trade = new Trade(symbol, signedQuantity > 0m ? TradeDirection.Long : TradeDirection.Short, entryTime, entryPrice, Math.Abs(signedQuantity), GetContractSize(symbol))
        {
            ExecutionAccountId = GetExecutionAccountId(symbol),
            AccountCurrency = GetExecutionAccountCurrency(symbol)
        };
        _openTradesBySymbol[symbol] = trade;
        _tradeIndexById[trade.Id] = _trades.Count;
        _trades.Add(trade);
        _accountingMutationVersion++;
    }

    /// <summary>Marks the symbol's open trade for its excursions at the latest price.</summary>
    public void UpdateOpenTrades(Symbol symbol, decimal price, decimal bid, decimal ask)
    {
        if (!_openTradesBySymbol.TryGetValue(symbol, out var trade))
            return;
        var updated = trade.UpdateExtremes(trade.Direction == TradeDirection.Long ? bid : ask);
        if (ReferenceEquals(updated, trade))
            return;
        _openTradesBySymbol[symbol] = updated;
        _trades[_tradeIndexById[trade.Id]] = updated;
    }

    public bool HasOpenTrades(Symbol symbol) => _openTradesBySymbol.ContainsKey(symbol);

    /// <summary>
    /// Closes every open position at the end of a run: longs at the bid and shorts at the ask of
    /// the quote the resolver gives.
    /// </summary>
    public void CloseAllOpenTrades(Func<Symbol, (decimal Bid, decimal Ask)> resolveQuote)
    {
        foreach (var position in _positionManager.GetOpenPositions().ToArray())
        {
            var (bid, ask) = resolveQuote(position.Symbol);
            var order = Order.Market(position.Symbol, Math.Abs(position.Quantity), position.IsLong ? OrderDirection.Sell : OrderDirection.Buy, _executionTime, OrderIntent.Exit, label: "End of backtest").Submit();
            StoreOrder(order);
            foreach (var pending in _pendingOrdersBySymbol.GetValueOrDefault(position.Symbol)?.ToArray() ?? [])
                CancelOrder(pending.Id, _executionTime);
            FillOrder(order, position.IsLong ? bid : ask, _executionTime);
        }
    }

    public IReadOnlyList<SwapPositionSnapshot> GetOpenSwapPositions() =>
        _openTradesBySymbol.Select(pair => new SwapPositionSnapshot(
                pair.Value.Id,
                null,
                pair.Key,
                pair.Value.Direction,
                Math.Abs(_positionManager.GetPosition(pair.Key).Quantity),
                pair.Value.EntryTime))
            .ToArray();

    /// <summary>The unrealized profit of the account's positions in the account currency.</summary>
    private decimal GetUnrealizedProfit(MutableExecutionAccount account, Func<Position, decimal> price, DateTime time) =>
        _positionManager.GetOpenPositions()
            .Where(position => account.Symbols.Contains(position.Symbol))
            .Sum(position => ConvertProfitToAccount(position.Symbol, position.GetUnrealizedProfit(price(position), GetContractSize(position.Symbol)), time));

    private decimal GetAccountEquity(MutableExecutionAccount account, Func<Position, decimal> price, DateTime time) =>
        NativeEngine.CalculateAccountEquity(account.Cash, 0m, GetUnrealizedProfit(account, price, time));

    private decimal GetUsedMargin(MutableExecutionAccount account, DateTime time) =>
        _positionManager.GetOpenPositions()
            .Where(position => account.Symbols.Contains(position.Symbol))
            .Sum(position => ConvertProfitToAccount(position.Symbol, NativeEngine.CalculateRequiredMargin(Math.Abs(position.Quantity), position.AveragePrice, GetContractSize(position.Symbol), GetLeverage(position.Symbol)), time));

    public decimal GetUsedMargin() => _accountsById.Values.Sum(account => GetUsedMargin(account, _executionTime));

    /// <summary>The equity of all accounts in the reporting currency, positions valued at the given prices.</summary>
    public decimal GetAccountEquityUsingClosePrices(Func<Position, decimal> getCurrentClosePrice) =>
        _accountsById.Values.Sum(account => ConvertCurrency(account.Config.AccountCurrency, ReportingCurrency(account), GetAccountEquity(account, getCurrentClosePrice, _executionTime), _executionTime));

    public decimal GetAccountEquityUsingClosePrices(Symbol symbol, Func<Position, decimal> getCurrentClosePrice) =>
        GetAccountEquity(State(symbol), getCurrentClosePrice, _executionTime);

    private string ReportingCurrency(MutableExecutionAccount account) => _reportingCurrency.Length == 0 ? account.Config.AccountCurrency : _reportingCurrency;

    /// <summary>
    /// The portfolio's cash, equity and margin from the native accounting: each open position and
    /// each account is handed over as an observation with its conversion into the account and
    /// reporting currency.
    /// </summary>
    public NativePortfolioAccountingObservation EvaluatePortfolioAccountingObservation(
        Func<Symbol, bool, decimal> priceProvider,
        decimal peakEquity,
        decimal maxDrawdown,
        DateTime timestamp)
    {
        var accounts = _accountsById.Values.ToArray();
        var positions = new List<NativePortfolioPositionObservation>();
        var accountObservations = new NativePortfolioAccountObservation[accounts.Length];
        for (var index = 0; index < accounts.Length; index++)
        {
            var account = accounts[index];
            foreach (var position in _positionManager.GetOpenPositions().Where(position => account.Symbols.Contains(position.Symbol)))
            {
                positions.Add(new NativePortfolioPositionObservation(
                    index,
                    position.AveragePrice,
                    priceProvider(position.Symbol, position.IsLong),
                    Math.Abs(position.Quantity),
                    GetContractSize(position.Symbol),
                    position.IsLong,
                    ConversionObservation(GetProfitCurrency(position.Symbol), account.Config.AccountCurrency, timestamp)));
            }

            accountObservations[index] = new NativePortfolioAccountObservation(
                account.Cash,
                GetUsedMargin(account, timestamp),
                ConversionObservation(account.Config.AccountCurrency, ReportingCurrency(account), timestamp));
        }

        return NativeEngine.EvaluatePortfolioAccountingObservation(positions.ToArray(), accountObservations, peakEquity, maxDrawdown);
    }

    /// <summary>A same-currency route is the identity; others are quoted through the configured conversion.</summary>
    private NativeCurrencyConversionObservation ConversionObservation(string from, string to, DateTime time)
    {
        if (string.Equals(from, to, StringComparison.Ordinal))
            return NativeCurrencyConversionObservation.IdentityRoute;
        var rate = ConvertCurrency(from, to, 1m, time);
        return new NativeCurrencyConversionObservation(rate, rate, false, false);
    }

    public IReadOnlyList<ExecutionAccountSnapshot> GetExecutionAccountSnapshots(Func<Symbol, bool, decimal> priceProvider) =>
        _accountsById.Values.Select(account => new ExecutionAccountSnapshot(
                account.Config.Id,
                account.Config.BrokerId,
                account.Config.BrokerAccountId,
                account.Config.AccountCurrency,
                account.Config.AccountingMode,
                account.Config.TotalMarginCalculationMode,
                account.Config.StartingCash,
                account.Cash,
                GetAccountEquity(account, position => priceProvider(position.Symbol, position.IsLong), _executionTime),
                GetUsedMargin(account, _executionTime),
                account.StoppedOut))
            .ToArray();

    /// <summary>Commissions settle when they are charged, so there is nothing left to settle at the end.</summary>
    public void FlushCommissionSettlements(DateTime timestampUtc)
    {
        if (timestampUtc == default || timestampUtc.Kind != DateTimeKind.Utc)
            throw new ArgumentException("Flush timestamp must be UTC.", nameof(timestampUtc));
    }
}
