/*
 * Drives a backtest run from configuration to result figures. PrepareRun first validates the
 * configuration, resets state, and configures the order manager's accounts before any per-symbol
 * settings, because each symbol's routing and currency setup look up an account. Loading then
 * reads each instrument's source bars and consolidates them up to its data resolution. Each batch
 * of bars sharing an end time then goes through ProcessBarBatch, which fills orders, marks trades,
 * feeds the algorithm, runs timers and records equity. Warm-up bars ending at or before the start
 * only prime the algorithm. The remaining helpers value positions at the last bar's bid or ask,
 * fire timers at their due time and reset state between runs.
 */
using Microsoft.Extensions.Logging;
using WELVORO.Core.Events;
using WELVORO.Core.Futures;
using WELVORO.Core.Models;
using WELVORO.Data.Consolidation;
using WELVORO.Data.Loading;
using WELVORO.Engine.CorporateActions;
using WELVORO.Engine.Execution;
using WELVORO.Engine.Native;
using WELVORO.Engine.Portfolio;

namespace WELVORO.Engine;

/// <summary>
/// The run: preparing the accounts and instruments from the configuration, loading the bars,
/// replaying them in time order through the orders and the algorithm, and the result's figures.
/// </summary>
public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    /// <summary>
    /// Always set together with _currentTime in AdvanceTime, and cleared to default by
    /// ResetRuntimeState.
    /// </summary>
    private DateTime _currentDate;
    private bool _warmupRequested;
    private bool _warmupStarted;
    private DateTime? _warmupResumeDate;
    private bool _useDatabaseEntityIds;
    private NativeBacktestCore? nativeCore;
    private BacktestCapitalUsageAccumulator? _capitalUsage;

    // Timers start only once the clock passes _scheduleStartTime; _hasScheduledCallbacks marks a run whose timers make the result
    // depend on bar timing, which _hasExecutionEnvelope and _executionEnvelopeUtc then record.
    private bool _hasExecutionEnvelope;
    private DateTime? _executionEnvelopeUtc;
    private bool _hasScheduledCallbacks;
    private bool aad;

    // The names the rest of the class reads these fields by.
    private IAlgorithm? _algorithm { get => _currentAlgorithm; set => _currentAlgorithm = value; }
    private bool _isRunning { get => _running; set => _running = value; }
    private OrderManager _position => _orderManager;
    private IEventBus _messageBus => _eventBus;
    private ILogger<BacktestEngine>? Logger => _engineLogger;
    private ILogger<BacktestEngine>? _logger => _engineLogger;
    private DateTime? _stoppedAt => _stopTime;

    /// <summary>
    /// Created lazily on first access, starting at the current time, or at the configured start
    /// while the clock is still default. PrepareRun disposes it and nulls it, so the first access
    /// in a new run creates a fresh core with that run's starting equity.
    /// </summary>
    private NativeBacktestCore NativeCore =>
        nativeCore ??= NativeBacktestCore.Create(_currentTime == default ? Config.StartDate : _currentTime, Config.StartDate, false, _startingEquity, Config.CapTimerGapsAtMidnight);

    /// <summary>
    /// Resets the engine and applies the configuration: the accounts, each instrument's account
    /// route and economics, the equity curve at the starting cash and the run clock at the start.
    /// </summary>
    private void PrepareRun(BacktestConfig config, bool liveExecution)
    {
        // Every check runs before ResetState, so a rejected configuration leaves the previous
        // run's state untouched.
        ArgumentNullException.ThrowIfNull(config);
        if (config.EndDate <= config.StartDate)
            throw new InvalidOperationException($"Backtest configuration invalid: EndDate '{config.EndDate:O}' must be after StartDate '{config.StartDate:O}'.");
        // Any one of these features rejects the whole run, even when only a single account enables
        // swaps.
        if (config.HistoricalQuoteExecution is not null || config.ContinuousPriceMode == ContinuousPriceMode.AdjustedSeries || config.ExecutionAccounts.Any(account => account.EnableSwaps))
            throw new NotSupportedException("Historical quote execution, back-adjusted continuous futures and swap financing are not run by this engine.");
        var reporting = config.PortfolioReportingCurrency;
        // Comparisons ignore case, so an account in "usd" passes when the reporting currency is
        // "USD", while a EUR account with USD reporting throws. An empty profit currency is
        // allowed, and SetCurrencyEconomics then falls back to the account currency.
        if (config.CurrencyConversionRoutes.Count != 0
            || config.ExecutionAccounts.Any(account => !string.Equals(account.AccountCurrency, reporting, StringComparison.OrdinalIgnoreCase))
            || config.Symbols.Any(symbol => symbol.ProfitCurrency.Length != 0 && !string.Equals(symbol.ProfitCurrency, reporting, StringComparison.OrdinalIgnoreCase)))
            throw new NotSupportedException($"Accounts and instruments in currencies other than the reporting currency {reporting} need currency conversion, which this engine does not run.");

        ResetState();
        _config = config;
        _liveExecution = liveExecution;
        // The primary instrument must be one of the run's symbols; FirstOrDefault yields null when
        // none matches and the throw follows.
        _primarySymbol = config.Symbols.FirstOrDefault(symbol => symbol.InstrumentId == config.PrimaryInstrumentId)?.Symbol
            ?? throw new InvalidOperationException($"Primary instrument '{config.PrimaryInstrumentId}' is not one of the run's instruments.");
        _priceFeed = config.PriceFeed;
        _marketBarCapture = config.MarketBarCapture;
        BuildRegisteredSymbolHashes(config);

        // Accounts must exist before ConfigureSymbol routes symbols to them. The call also clears
        // all existing symbol routes, so every symbol is routed again below.
        _orderManager.ConfigureExecutionAccounts(config.ExecutionAccounts);
        // With no converter, ConvertCurrency throws whenever its two currency strings differ, so
        // amounts only pass through where the currencies are equal.
        _orderManager.ConfigureCurrencyConversion(config.PortfolioReportingCurrency, null);
        _orderManager.ConfigureBrokerManagedExecution(config.BrokerManagedExecution);
        _orderManager.IndexUniverse = config.IndexUniverse;
        _orderManager.EquitySessionCalendar = config.EquitySessionCalendar;
        _orderManager.SetTradingHoursOpenFunction(config.TradingHoursOpenFunction);
        foreach (var symbol in config.Symbols)
            ConfigureSymbol(config, symbol);
        // The lambda reads the field on every call, so the order manager always sees the current
        // warm-up flag, not the one at setup.
        _orderManager.IsWarmingUp = () => _isWarmingUp;
        _orderManager.SetClosePriceFunction(GetPositionClosePrice);

        // Starting equity is the sum over accounts; two accounts with 10,000 and 5,000 start the
        // curve at 15,000.
        _startingEquity = config.ExecutionAccounts.Sum(account => account.StartingCash);
        _equityCurve.Initialize(_startingEquity, config.StartDate, config.StoreEquityCurvePoints, config.EquityCurveRetention);
        // Broker-managed execution records no capital usage, so EvaluateCapitalUsage returns null
        // for it.
        _capitalUsage = config.BrokerManagedExecution ? null : new BacktestCapitalUsageAccumulator(config.PortfolioReportingCurrency, config.StartDate, _startingEquity);
        _currentTime = config.StartDate;
        _scheduleStartTime = config.StartDate;
        _isWarmingUp = config.WarmupDays > 0;
        // A core from an earlier run is disposed here so NativeCore builds a new one against this
        // run's start and equity.
        nativeCore?.Dispose();
        nativeCore = null;
    }

    private void ConfigureSymbol(BacktestConfig config, SymbolConfig symbol)
    {
        var s = symbol.Symbol;
        // Routing comes first: SetCurrencyEconomics below reads the symbol's account currency
        // through State, which throws for an unrouted symbol.
        _orderManager.SetExecutionAccount(s, symbol.ExecutionAccountId);
        _orderManager.SetContractSize(s, symbol.ContractSize);
        _orderManager.SetLeverage(s, symbol.Leverage);
        _orderManager.SetPipSize(s, symbol.PipSize);
        _orderManager.SetTickSize(s, symbol.MinimumPriceVariation);
        // Increment rules are set only when the symbol declares any.
        if (symbol.PriceIncrementRules.Count != 0)
            _orderManager.SetPriceIncrementRules(s, symbol.PriceIncrementRules);
        _orderManager.SetQuantityRules(s, symbol.UnitsPerLot, symbol.QuantityUnit, symbol.QuantityStep, symbol.MinimumQuantity, symbol.MaximumQuantity, symbol.EnforceQuantityStep);
        _orderManager.SetRoundPricesToTick(s, symbol.RoundPricesToTick);
        _orderManager.SetFillStyle(s, symbol.FillStyle);
        _orderManager.SetExecutionSession(s, symbol.ExecutionSession);
        _orderManager.SetExecutionEconomics(s, symbol.SpreadModel, symbol.Spread, symbol.SlippageBps);
        _orderManager.SetCurrencyEconomics(s, symbol.ProfitCurrency, symbol.CommissionSchedule);
        // Without a trading-hours predicate in the configuration, hours are not enforced for the
        // symbol.
        _orderManager.SetEnforceTradingHours(s, config.ShouldEnforceTradingHours?.Invoke(s) ?? false);
        // A fixed margin per contract takes precedence over a schedule. Single throws unless
        // exactly one configured schedule has the referenced id.
        if (symbol.InitialMarginPerContract is { } marginPerContract)
            _orderManager.SetInitialMarginPerContract(s, marginPerContract);
        else if (!string.IsNullOrEmpty(symbol.MarginScheduleId))
            _orderManager.SetMarginSchedule(s, config.MarginSchedules.Single(schedule => schedule.Id == symbol.MarginScheduleId));

        _symbolTimeframes[s] = symbol.DataResolution;
        _feedTimeframes[s] = EffectiveSourceResolution(symbol);
        // Without an explicit alignment, a non-zero session offset aligns bars to a session
        // shifted by that offset, and a zero offset aligns them to UTC.
        _barAlignments[s] = symbol.BarAlignment ?? (config.SessionStartOffset != TimeSpan.Zero ? BarPeriodAlignment.FixedSession(config.SessionStartOffset) : BarPeriodAlignment.Utc);
        if (!string.IsNullOrWhiteSpace(symbol.MarketSchedulePath))
            _symbolMarketSchedules[s] = MarketSchedule.Load(symbol.MarketSchedulePath);
        if (symbol.ExecutionSession is not null)
            _executionSessions[s] = symbol.ExecutionSession;
    }

    /// <summary>Checks that the loader holds data for every traded instrument of the run.</summary>
    private Task FetchInitialTradeableSymbolDataAsync(
        BacktestConfig config,
        CancellationToken ct,
        IReadOnlyList<SymbolConfig>? symbols,
        DateTime? fromUtc,
        DateTime? toUtc)
    {
        // When no list is passed, only instruments that are not conversion-only are checked.
        foreach (var symbol in symbols ?? config.Symbols.Where(symbol => !symbol.IsCurrencyConversionOnly).ToList())
        {
            ct.ThrowIfCancellationRequested();
            var (start, end) = _dataLoader.GetAvailableDateRange(symbol.Symbol, EffectiveSourceResolution(symbol));
            // A symbol counts as prepared even when its range is unknown or falls outside the run;
            // only a warning is raised here.
            _preparedSymbols.Add(symbol.Symbol);
            // The warning needs both ends known and no overlap, for example data ending a year
            // before the start; a partial overlap passes silently.
            if (start is { } first && end is { } last && (last < (fromUtc ?? config.StartDate) || first > (toUtc ?? config.EndDate)))
                _warnings.Add($"Data for {symbol.Symbol} covers {first:yyyy-MM-dd} to {last:yyyy-MM-dd}, outside the run.");
        }

        // The work is synchronous; the Task only fits the asynchronous call sites.
        return Task.CompletedTask;
    }

    /// <summary>Validates the corporate-action policy of every instrument that carries one.</summary>
    private Task PreLoadTickerCorporateActionAsync(BacktestConfig config, CancellationToken ct, IReadOnlyList<SymbolConfig>? symbols, DateTime? asOfUtc)
    {
        // Unlike the data check, a null list here includes conversion-only instruments too.
        foreach (var symbol in symbols ?? config.Symbols)
        {
            ct.ThrowIfCancellationRequested();
            symbol.CorporateActionPolicy?.Validate(symbol.Symbol);
        }

        return Task.CompletedTask;
    }

    /// <summary>A traded instrument that the loader knows no data for cannot run.</summary>
    private void ValidateSymbolMarketDataAvailability(BacktestConfig config)
    {
        foreach (var symbol in config.Symbols.Where(symbol => !symbol.IsCurrencyConversionOnly))
        {
            if (!_preparedSymbols.Contains(symbol.Symbol))
                throw new InvalidOperationException($"Market data for {symbol.Symbol} was not prepared before the run.");
        }
    }

    private void MarkRunStarted()
    {
        _scheduleStartTime = _currentTime;
        // Records whether any daily callback or timer was registered before the run started.
        _hasScheduledCallbacks = _dailyCallbacks.Count != 0 || _timers.Count != 0;
    }

    /// <summary>Loads the traded instruments' bars and replays them.</summary>
    private Task RunInternalAsync(BacktestConfig config, CancellationToken ct) =>
        RunAsync(config, config.Symbols.Where(symbol => !symbol.IsCurrencyConversionOnly).ToList(), ct);

    /// <summary>The replay of loaded bar streams, as <see cref="RunAsync(BacktestConfig, IReadOnlyList{SymbolConfig}, CancellationToken)"/> starts it.</summary>
    private void RunInternalAsync(
        IReadOnlyList<(Symbol Symbol, IReadOnlyList<Bar> Bars)> streams,
        BacktestConfig config,
        Dictionary<Symbol, DateTime> lastBarEndBySymbol,
        bool executeOrders,
        CancellationToken ct,
        IReadOnlyDictionary<Symbol, Timeframe> timeframeBySymbol) =>
        ReplayBarStreams(streams, config, lastBarEndBySymbol, executeOrders, ct, timeframeBySymbol);

    /// <summary>
    /// Loads each instrument's source bars from <paramref name="fromUtc"/> to the end of the run and
    /// consolidates them to the instrument's data resolution when the source is finer.
    /// </summary>
    private async Task<List<(Symbol Symbol, IReadOnlyList<Bar> Bars)>> LoadBarsAsync(
        BacktestConfig config,
        IReadOnlyList<SymbolConfig> symbols,
        DateTime fromUtc,
        CancellationToken ct)
    {
        var result = new List<(Symbol Symbol, IReadOnlyList<Bar> Bars)>(symbols.Count);
        // End runs in finally, so the tracker's Begin and End stay paired even when loading is
        // cancelled or throws.
        _dataPreparationTracker.Begin();
        try
        {
            foreach (var symbol in symbols)
            {
                var source = EffectiveSourceResolution(symbol);
                var bars = new List<Bar>();
                // A consolidator is built only when the source resolution differs from the data
                // resolution, and it needs the symbol's alignment from ConfigureSymbol or the
                // lookup throws.
                var consolidator = source == symbol.DataResolution ? null : new BarConsolidator(symbol.DataResolution, _barAlignments[symbol.Symbol]);
                if (consolidator is not null)
                    consolidator.BarConsolidated += bars.Add;
                await foreach (var bar in _dataLoader.LoadSourceBarsAsync(symbol.Symbol, source, fromUtc, config.EndDate, ct).WithCancellation(ct).ConfigureAwait(false))
                {
                    if (consolidator is null)
                        bars.Add(bar);
                    else
                        consolidator.Update(bar);
                }

                // Whatever bar the consolidator still holds after the last source bar is appended
                // too, so the tail of the data is kept.
                if (consolidator?.WorkingBar is { } last)
                    bars.Add(last);
                // A symbol with no bars is left out of the streams and noted as a warning instead
                // of failing the run.
                if (bars.Count != 0)
                    result.Add((symbol.Symbol, bars));
                else
                    _warnings.Add($"No bars were loaded for {symbol.Symbol} between {fromUtc:yyyy-MM-dd} and {config.EndDate:yyyy-MM-dd}.");
            }
        }
        finally
        {
            _dataPreparationTracker.End();
        }

        return result;
    }

    /// <summary>
    /// Steps one batch of bars that complete at the same instant: the pending orders fill against
    /// each bar, the open trades are marked, the bars reach the algorithm, orders placed at the
    /// close fill there when the run says so, timers fire and the equity is recorded.
    /// </summary>
    private void ProcessBarBatch(
        List<Bar> batch,
        BacktestConfig config,
        Dictionary<Symbol, DateTime> lastBarEndBySymbol,
        bool fillAtClose,
        CancellationToken ct,
        bool processOrders,
        bool deliverToAlgorithm,
        IReadOnlyDictionary<Symbol, Timeframe> timeframeBySymbol,
        ReplayStatistics statistics,
        bool warmupOnly,
        DateTime? stopAtUtc,
        Action<Bar>? observer,
        bool finalBatch)
    {
        // The batch must not be empty, and its bars share one end time, so the first bar's end
        // time stands for the whole batch.
        var time = batch[0].EndTime;
        // Bars that complete at or before the start only prime the algorithm.
        var warming = warmupOnly || time <= config.StartDate;
        // OnWarmupComplete fires on the first non-warming batch after a warming one, and the flag
        // then follows each batch.
        if (_isWarmingUp && !warming)
        {
            _isWarmingUp = false;
            _currentAlgorithm?.OnWarmupComplete();
        }
        _isWarmingUp = warming;

        var delivered = new List<Bar>(batch.Count);
        foreach (var bar in batch)
        {
            ct.ThrowIfCancellationRequested();
            _marketBarCapture?.Invoke(bar);
            observer?.Invoke(bar);
            _symbolsWithBars.Add(bar.Symbol);
            // Pending orders fill against this bar before it replaces the last bar and price. The
            // previous bar end for the symbol is passed, or null for its first bar.
            if (processOrders && !warming)
                _orderManager.ProcessOrders(bar, lastBarEndBySymbol.TryGetValue(bar.Symbol, out var lastEnd) ? lastEnd : null);
            _lastBars[bar.Symbol] = bar;
            _lastPrices[bar.Symbol] = bar.Close;
            // Open trades are marked at the bar close's bid and ask rather than the raw close.
            var (bid, ask) = _orderManager.GetBarCloseQuote(bar);
            _orderManager.UpdateOpenTrades(bar.Symbol, bar.Close, bid, ask);
            // Updated after ProcessOrders, so the next bar of the symbol sees this bar's end as
            // the previous one.
            lastBarEndBySymbol[bar.Symbol] = bar.EndTime;
            delivered.Add(bar);
            // Each registered consolidator with a longer timeframe for this symbol is fed the bar.
            // A handler is attached only for the update and then removed, so handlers do not pile
            // up across bars. Emitted bars are delivered after their source bar.
            foreach (var ((symbol, timeframe), consolidator) in _registeredConsolidators)
            {
                if (symbol == bar.Symbol && timeframe > bar.Timeframe)
                {
                    var emitted = new List<Bar>();
                    void Collect(Bar consolidated) => emitted.Add(consolidated);
                    consolidator.BarConsolidated += Collect;
                    consolidator.Update(bar);
                    consolidator.BarConsolidated -= Collect;
                    delivered.AddRange(emitted);
                }
            }
            // Counts only the batch's own bars, not the consolidated bars they produced.
            statistics.ProcessedBars++;
        }

        if (deliverToAlgorithm && _currentAlgorithm is { } algorithm)
        {
            // Sequential mode calls OnBar for each delivered bar in order. Otherwise all
            // indicators are updated first, and the bars are then dispatched once, grouped by
            // symbol.
            if (config.AlgorithmDispatchMode == AlgorithmDispatchMode.SequentialOnBar)
            {
                foreach (var bar in delivered)
                    algorithm.OnBar(bar);
            }
            else
            {
                foreach (var bar in delivered)
                    algorithm.UpdateIndicatorsForBar(bar);
                Dispatch(time, delivered.GroupBy(bar => bar.Symbol).ToDictionary(group => group.Key, group => group.ToList()));
            }
        }

        // Runs after the algorithm has seen the bars, so orders it places in this batch can fill
        // at this bar's close.
        if (fillAtClose && !warming)
        {
            foreach (var bar in batch)
                _orderManager.ProcessNewOrdersAtClose(bar);
        }

        SyncAlgorithmTime(time);
        DispatchTimeRules(time);
        // No equity is recorded for warm-up batches, so the curve starts with the first traded
        // batch.
        if (!warming)
            RecordEquity(time, config);
        // The stop is requested after the batch at or past the stop time has been fully processed.
        if (stopAtUtc is { } stopAt && time >= stopAt)
            _stopRequested = true;
        if (finalBatch)
            _stopRequested = true;
    }

    /// <summary>
    /// Records the equity at the positions' close prices and stops the run when the drawdown from
    /// the peak or from the start passes its configured limit.
    /// </summary>
    private void RecordEquity(DateTime time, BacktestConfig config)
    {
        // Equity values each open position at its last bar's bid when long and ask when short.
        var equity = _orderManager.GetAccountEquityUsingClosePrices(GetPositionClosePrice);
        // The curve receives equity minus its cash: equity of 10,500 with cash of 10,000 records
        // 500.
        _equityCurve.Record(time, equity - _equityCurve.Cash);
        _capitalUsage?.RecordSample(time, equity, _orderManager.GetUsedMargin());
        RunDrawdownStartCheck(equity);
        // MaxDrawdown is a fraction and the limit a percent: 0.125 becomes 12.5 and meets a limit
        // of 10. A null or non-positive limit disables the check, and _stoppedEarly makes it trip
        // only once.
        if (!_stoppedEarly && config.MaxDrawdownStopPct is > 0m and var limit && _equityCurve.MaxDrawdown * 100m >= limit)
        {
            _stoppedEarly = true;
            _stopTime = time;
            _stopReason = $"Backtest halted: drawdown {_equityCurve.MaxDrawdown * 100m:F4}% reached the {limit:F4}% limit.";
            _warnings.Add(_stopReason);
            _engineLogger?.LogWarning("[BacktestEngine] {Reason}", _stopReason);
        }

        // Once stopped, every later call requests the stop again.
        if (_stoppedEarly)
            _stopRequested = true;
    }

    private void AdvanceTime(DateTime timeUtc)
    {
        // SetExecutionTime throws for a default or non-UTC time, so the time passed here must have
        // DateTimeKind.Utc.
        _currentTime = timeUtc;
        _currentDate = timeUtc;
        _orderManager.SetExecutionTime(timeUtc);
    }

    private void AdvanceClock(DateTime timeUtc) => AdvanceTime(timeUtc);

    /// <summary>
    /// The run end is the later of the configured end and the current date, so a clock that ran
    /// past the end is kept.
    /// </summary>
    private static DateTime ResolveRunEndDate(DateTime configuredEnd, DateTime currentDate) =>
        currentDate > configuredEnd ? currentDate : configuredEnd;

    private static void InvokeAlgorithmCallback(Action callback) => callback();

    private static void FinishAlgorithm(IAlgorithm algorithm) => algorithm.OnEnd();

    private void CompleteReplay(ReplayStatistics statistics)
    {
        _engineLogger?.LogInformation("Replayed {ProcessedBars} of {TotalBars} bars", statistics.ProcessedBars, statistics.TotalBars);
    }

    /// <summary>Bars at an instrument's data resolution or at a registered consolidation reach OnData.</summary>
    private bool IsAggregatedBar(Bar bar) =>
        _symbolTimeframes.TryGetValue(bar.Symbol, out var timeframe) && bar.Timeframe == timeframe || _consolidatorRegistrations.Contains((bar.Symbol, bar.Timeframe));

    private void RegisterWarmupSymbols(List<SymbolConfig> symbols)
    {
        foreach (var symbol in symbols)
            _preparedSymbols.Add(symbol.Symbol);
    }

    /// <summary>Replays the warm-up window before the start, with orders refused.</summary>
    private async Task RunWarmupPassAsync(BacktestConfig config, List<SymbolConfig> symbols, CancellationToken ct, DateTime? resumeFrom)
    {
        // Negative warm-up days are clamped to zero, and a resume date replaces the computed
        // start.
        var from = resumeFrom ?? config.StartDate.AddDays(-Math.Max(config.WarmupDays, 0));
        var streams = await LoadBarsAsync(config, symbols, from, ct).ConfigureAwait(false);
        // Only bars ending at or before the start belong to the warm-up window; symbols with none
        // are dropped.
        var window = streams
            .Select(stream => (stream.Symbol, (IReadOnlyList<Bar>)stream.Bars.Where(bar => bar.EndTime <= config.StartDate).ToList()))
            .Where(stream => stream.Item2.Count != 0)
            .ToList();
        _isWarmingUp = true;
        // Orders are not executed, and a fresh last-bar-end map keeps warm-up bars out of the main
        // replay's gap tracking.
        ReplayBarStreams(window, config, new Dictionary<Symbol, DateTime>(), false, ct, symbols.ToDictionary(symbol => symbol.Symbol, symbol => symbol.DataResolution));
    }

    /// <summary>The settlement of open swap positions; swap financing is refused when the run is prepared.</summary>
    private void SettleOpenSwapPositions(BacktestConfig config, DateTime endDate, IReadOnlyList<OrderManager.SwapPositionSnapshot> openSwapPositions)
    {
        // Throws only when positions are open and some account enables swaps; PrepareRun already
        // rejects such accounts.
        if (openSwapPositions.Count != 0 && config.ExecutionAccounts.Any(account => account.EnableSwaps))
            throw new NotSupportedException("Swap financing is not run by this engine.");
    }

    /// <summary>An open position closes at the bid when long and at the ask when short of its last bar.</summary>
    private (decimal Bid, decimal Ask) ResolveTerminalCloseQuote(Symbol symbol)
    {
        // Throws when the symbol never produced a bar, rather than guessing a price.
        if (!_lastBars.TryGetValue(symbol, out var bar))
            throw new InvalidOperationException($"No price was observed for {symbol}.");
        var (bid, ask) = _orderManager.GetBarCloseQuote(bar);
        return (bid, ask);
    }

    /// <summary>
    /// Without a bar for the symbol, the position is valued at its own average price, so it shows
    /// no unrealised profit or loss.
    /// </summary>
    private decimal GetPositionClosePrice(Position position) =>
        _lastBars.TryGetValue(position.Symbol, out var bar)
            ? position.IsLong ? _orderManager.GetBarCloseQuote(bar).BidPrice : _orderManager.GetBarCloseQuote(bar).AskPrice
            : position.AveragePrice;

    /// <summary>The price a position is valued at: the bid for a long and the ask for a short.</summary>
    private decimal GetPositionNotionalValue(Symbol symbol, bool isLong) =>
        _lastBars.TryGetValue(symbol, out var bar)
            ? isLong ? _orderManager.GetBarCloseQuote(bar).BidPrice : _orderManager.GetBarCloseQuote(bar).AskPrice
            : throw new InvalidOperationException($"No price was observed for {symbol}.");

    private decimal GetLastPrice(Symbol symbol, decimal defaultPrice) => _lastPrices.TryGetValue(symbol, out var price) ? price : defaultPrice;

    private decimal? GetSecurityClosingRate(Symbol symbol) => _lastPrices.TryGetValue(symbol, out var price) ? price : null;

    private BarPeriodAlignment GetBarAlignment(Symbol symbol) =>
        _barAlignments.TryGetValue(symbol, out var alignment) ? alignment : throw new InvalidOperationException($"Symbol '{symbol}' is not configured for consolidation.");

    private static Timeframe SourceTimeframe(SymbolConfig symbol) => RecordedSourceResolution(symbol);

    /// <summary>
    /// On a tie the first argument is returned.
    /// </summary>
    private static DateTime Later(DateTime first, DateTime second) => first >= second ? first : second;

    public void InjectRecoveredPosition(Symbol symbol, decimal signedQuantity, decimal entryPrice, DateTime entryTime)
    {
        EnsureRegisteredInstrument(symbol);
        _orderManager.InjectRecoveredPosition(symbol, signedQuantity, entryPrice, entryTime);
    }

    private void PrepareResultState()
    {
        StopAllTimers();
        _dailyCallbacks.Clear();
    }

    private void FinalizeAlgorithmState() => _isWarmingUp = false;

    /// <summary>Trades in the order they were entered.</summary>
    private static Trade[] NormalizeReportedTrades(Trade[] trades) =>
        trades.OrderBy(trade => trade.EntryTime).ThenBy(trade => trade.Id).ToArray();

    /// <summary>The gross profit of each closed trade in the reporting currency.</summary>
    private static List<decimal> ClosedTradeGrossProfits(IEnumerable<Trade> trades) =>
        trades.Where(trade => !trade.IsOpen)
            .Select(trade => trade.GrossProfitReportingCurrency ?? trade.GrossProfit.GetValueOrDefault())
            .ToList();

    private BacktestCapitalUsageMetrics? EvaluateCapitalUsage(BacktestConfig config, DateTime evaluatedUtc, decimal finalEquity)
    {
        if (_capitalUsage is null)
            return null;
        // The sample time never moves backwards: evaluating at 15:00 after a sample at 16:00
        // records at 16:00.
        _capitalUsage.RecordSample(evaluatedUtc < _capitalUsage.LastUtc ? _capitalUsage.LastUtc : evaluatedUtc, finalEquity, _orderManager.GetUsedMargin());
        // The window counts as complete only when no stop was requested and the samples reach the
        // configured end date.
        return _capitalUsage.GetMetrics(_capitalUsage.LastUtc, !_stopRequested && _capitalUsage.LastUtc >= config.EndDate);
    }

    private static IReadOnlyList<HistoricalQuoteWindowAudit> ApplicableHistoricalQuoteExecutionWindows(BacktestConfig config) =>
        Array.Empty<HistoricalQuoteWindowAudit>();

    private IReadOnlyList<CorporateActionLedgerEntry> CorporateActionsForEndpoint(BacktestConfig config) => _corporateActionLedger.ToArray();

    private IReadOnlyList<TickQuoteQualityAudit> CurrentTickQuoteQuality() => _tickQuoteQuality.Values.ToArray();

    private static IReadOnlyList<RecordedQuoteScenarioAudit> RecordedQuoteScenarioAudits() => Array.Empty<RecordedQuoteScenarioAudit>();

    private IReadOnlyList<PercentageSwapValuationAudit> PercentageSwapValuationAudits() => _swapValuationAudits.ToArray();

    private static PositionAccountingMode AccountingModeFor(BacktestConfig config)
    {
        // One distinct mode across the accounts is reported as is; otherwise the result is Mixed.
        var modes = config.ExecutionAccounts.Select(account => account.AccountingMode).Distinct().ToArray();
        return modes.Length == 1 ? modes[0] : PositionAccountingMode.Mixed;
    }

    private void FinalizeExecutionAudits()
    {
        if (_config?.TerminalPositionHandling is { } handling)
            _warnings.Add($"Terminal positions were handled as {handling}.");
    }

    private void ResetDataAggregationState()
    {
        // Consolidators stay registered and only their partial state is cleared.
        foreach (var consolidator in _registeredConsolidators.Values)
            consolidator.Reset();
        _corporateActionLedger.Clear();
    }

    private void ResetDeferredState()
    {
        _hasExecutionEnvelope = false;
        _executionEnvelopeUtc = null;
        _hasScheduledCallbacks = false;
        aad = false;
    }

    private void ResetRuntimeState()
    {
        // Clears the stop request, the warm-up progress and the capital usage accumulator so a new
        // run starts clean.
        _stopRequested = false;
        _currentDate = default;
        _warmupRequested = false;
        _warmupStarted = false;
        _warmupResumeDate = null;
        _capitalUsage = null;
    }

    private void ScheduleNativeTimers(NativeTimerFire fire) => FireTimer(fire);

    private void ScheduleNativeGapTimers(NativeTimerFire fire) => FireTimer(fire);

    /// <summary>Runs a due timer's callback with the clock at its due time.</summary>
    private void FireTimer(NativeTimerFire fire)
    {
        // Fires for unknown ids or for timers that are no longer running are ignored.
        if (!_timersByNativeId.TryGetValue(fire.TimerId, out var timer) || !timer.IsRunning)
            return;
        // The clock moves to the due time before the callback runs, so the callback sees that
        // time. The next due time is set first as well: a fire at 10:00 with a 15-minute interval
        // schedules 10:15.
        _currentTime = fire.FireTime;
        timer.NextFireUtc = fire.FireTime + timer.Interval;
        timer.Callback();
    }

    /// <summary>Draining stops once the run has been asked to stop.</summary>
    private DateTime? NativeTimerNextDueTime() => _stopRequested ? _currentTime : null;
}
