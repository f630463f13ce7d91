using System.Runtime.CompilerServices;
using WELVORO.Core.Models;
using WELVORO.Data.Consolidation;
using WELVORO.Data.Loading;
using WELVORO.Engine.Execution;
using WELVORO.Engine.Native;
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine;

/// <summary>
/// Event-driven backtest engine.
/// </summary>
public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    #region Public Members
    #region Drawdown start-check

    /// <summary>
    /// Evaluates the start-of-run drawdown condition against the account equity. When the
    /// configured limit is exceeded, the halt is recorded, added to the validation errors
    /// and logged. The check is skipped once a halt has been recorded or when the equity
    /// has not changed since the last evaluation.
    /// </summary>
    private void RunDrawdownStartCheck(decimal accountEquity)
    {
        if (_stoppedEarly)
        {
            return;
        }
        Nullable<decimal> maxDrawdownFromStartPct = _config?.MaxDrawdownFromStartPct;
        // A missing, zero or negative limit turns the check off entirely.
        if (!maxDrawdownFromStartPct.HasValue
            || maxDrawdownFromStartPct.Value <= decimal.Zero)
        {
            return;
        }
        // The equity is cached before evaluating, so an untriggered result for the same equity is
        // not evaluated again. Any change in equity triggers a new evaluation.
        if (_lastDrawdownCheckEquity.HasValue && _lastDrawdownCheckEquity.Value == accountEquity)
        {
            return;
        }
        _lastDrawdownCheckEquity = accountEquity;
        NativeDrawdownStopResult drawdownStopResult = NativeCore.EvaluateStartDrawdown(accountEquity, maxDrawdownFromStartPct.Value);
        if (!drawdownStopResult.Triggered)
        {
            return;
        }
        // Once set, every later call returns at the first guard, so a halt is recorded and logged
        // only once.
        _stoppedEarly = true;
        _stopTime = _currentTime;
        _stopReason = $"Backtest halted: start-check drawdown ${drawdownStopResult.DrawdownAmount:F4} exceeds limit ${drawdownStopResult.AllowedDrawdown:F4} (threshold={maxDrawdownFromStartPct.Value:F4})";
        _warnings.Add(_stopReason);
        if (_engineLogger != null)
        {
            _engineLogger.LogWarning("[BacktestEngine] {Reason}", _stopReason);
        }
    }
    #endregion
    #region Consolidator registration

    /// <summary>
    /// Registers a bar consolidator for a (Symbol, Timeframe) pair.
    /// </summary>
    public void RegisterConsolidator(Symbol symbol, Timeframe targetTimeframe)
    {
        EnsureRegisteredInstrument(symbol);
        if (!_liveExecution)
        {
            SymbolConfig? sourceConfig = _config?.Symbols.FirstOrDefault(candidate => candidate.Symbol == symbol);
            if (sourceConfig != null
                && SourceBarResolution.IsCoarse(SourceTimeframe(sourceConfig))
                && targetTimeframe < SourceTimeframe(sourceConfig))
            {
                throw new InvalidOperationException($"[BacktestEngine] RegisterConsolidator for {symbol.Ticker}: target {targetTimeframe} is finer than the coarse source timeframe {SourceTimeframe(sourceConfig)}.");
            }
            SymbolConfig? symbolConfig = _config?.Symbols.FirstOrDefault(candidate => candidate.Symbol == symbol);
            if (symbolConfig != null)
            {
                Timeframe feedTimeframe = SourceBarResolution.Resolve(symbolConfig.DataResolution, symbolConfig.SourceResolution);
                // Only a feed that resolves to ticks falls back to DataResolution for the
                // finer-target check.
                if (feedTimeframe.IsTick)
                {
                    feedTimeframe = symbolConfig.DataResolution;
                    if (!feedTimeframe.IsTick && targetTimeframe < symbolConfig.DataResolution)
                    {
                        throw new InvalidOperationException($"RegisterConsolidator called for ticker {symbol.Ticker} with an invalid target granularity: {targetTimeframe}. "
                            + "(FillForward invariant: data is never finer than its finest consumer). "
                            + $"This data feed was loaded at {symbolConfig.DataResolution}; the target {targetTimeframe} is finer than the loaded data. "
                            + "Pick a coarser target, or change the AddEquity call to load data at a finer timeframe.");
                    }
                }
            }
        }

        // The feed timeframe in _feedTimeframes takes precedence over _symbolTimeframes. A daily target on a daily feed needs
        // no consolidator and is never recorded in _consolidatorRegistrations.
        bool isTargetDaily = false;
        if (targetTimeframe == Timeframe.Daily)
        {
            if (_feedTimeframes.TryGetValue(symbol, out Timeframe feedTimeframe2))
            {
                isTargetDaily = feedTimeframe2 == Timeframe.Daily;
            }
            else if (_symbolTimeframes.TryGetValue(symbol, out Timeframe symbolTimeframe))
            {
                isTargetDaily = symbolTimeframe == Timeframe.Daily;
            }
        }
        if (isTargetDaily)
        {
            return;
        }
        // The pair is recorded whether or not _liveExecution is set. Once _liveExecution is set, a consolidator is built
        // only when the target is coarser than the feed. An equal or finer target gets none.
        _consolidatorRegistrations.Add((symbol, targetTimeframe));
        if (!_liveExecution)
        {
            return;
        }
        if (!_feedTimeframes.TryGetValue(symbol, out Timeframe feedTimeframe3))
        {
            return;
        }
        if (targetTimeframe > feedTimeframe3)
        {
            // TryAdd keeps the first consolidator for a pair, so registering the same pair twice
            // does not replace it.
            _registeredConsolidators.TryAdd(new(symbol, targetTimeframe), new BarConsolidator(targetTimeframe, GetBarAlignment(symbol)));
        }
    }
    #endregion
    #region Portfolio and instrument queries
    /// <summary>Returns the last price recorded for the symbol during this run.</summary>
    public decimal GetLastPrice(Symbol symbol)
    {
        EnsureRegisteredInstrument(symbol);
        return GetLastPrice(symbol, decimal.Zero);
    }

    /// <summary>
    /// Returns the contract size registered for the symbol.
    /// </summary>
    public decimal GetContractSize(Symbol symbol)
    {
        EnsureRegisteredInstrument(symbol);
        return _orderManager.GetContractSize(symbol);
    }

    /// <summary>Ensures a symbol is part of the declared instrument set.</summary>
    private void EnsureRegisteredInstrument(Symbol symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol, nameof(symbol));
        // Without a config, every symbol is accepted.
        if (_config == null)
        {
            return;
        }
        if (_declaredSymbols.Contains(symbol))
        {
            return;
        }
        // For an unscoped symbol, two or more trading configs sharing its provider symbol make the
        // request ambiguous. That case gets its own error.
        if (!symbol.EngineIdentity.HasValue)
        {
            Symbol providerSymbol = symbol.ToProviderSymbol();
            if (_providerSymbolRegistrations.TryGetValue(providerSymbol, out var registrations) && registrations > 1)
            {
                DefaultInterpolatedStringHandler ambiguousMessage = new DefaultInterpolatedStringHandler(65, 2);
                ambiguousMessage.AppendLiteral("Requested instrument ");
                ambiguousMessage.AppendFormatted(providerSymbol);
                ambiguousMessage.AppendLiteral(" has ");
                ambiguousMessage.AppendFormatted(registrations);
                ambiguousMessage.AppendLiteral(" live instrument registrations; ");
                throw new InvalidOperationException(ambiguousMessage.ToStringAndClear()
                    + "user code must access the instrument by its scoped identity, not by the shared Lean ticker/security type.");
            }
        }
        DefaultInterpolatedStringHandler undeclaredMessage = new DefaultInterpolatedStringHandler(55, 1);
        undeclaredMessage.AppendLiteral("Requested instrument ");
        undeclaredMessage.AppendFormatted(symbol);
        undeclaredMessage.AppendLiteral(" is not part of the declared live instrument set; declare all context instruments before accessing them.");
        throw new InvalidOperationException(undeclaredMessage.ToStringAndClear());
    }

    /// <summary>Builds the declared, trading and provider-symbol registries from the validated config.</summary>
    private void BuildRegisteredSymbolHashes(BacktestConfig config)
    {
        // Clearing first makes a rebuild replace the earlier registries instead of adding to their
        // counts.
        _declaredSymbols.Clear();
        _tradingSymbols.Clear();
        _providerSymbolRegistrations.Clear();
        foreach (SymbolConfig symbolConfig in config.Symbols)
        {
            _declaredSymbols.Add(symbolConfig.Symbol);
            // Currency-conversion-only symbols can be accessed but are neither trading symbols nor
            // counted per provider symbol.
            if (symbolConfig.IsCurrencyConversionOnly)
            {
                continue;
            }
            _tradingSymbols.Add(symbolConfig.Symbol);
            Symbol providerSymbol = symbolConfig.ProviderSymbol;
            // A missing key leaves registrations at 0. For example, two trading configs with the
            // same provider symbol end at 2.
            _providerSymbolRegistrations.TryGetValue(providerSymbol, out int registrations);
            _providerSymbolRegistrations[providerSymbol] = registrations + 1;
        }
    }
    #endregion
    #region Timer wrappers — synchronous pass-throughs to native

    /// <summary>
    /// Registers a named task that runs once per DATE at the specified time of day, UTC.
    ///
    /// Surface mirrors LEAN's <c>IAlgorithm.Schedule(DateRule, Action)</c>:
    /// name + time-of-day + callback.
    ///
    /// Re-registering the same name replaces the prior task.
    /// </summary>
    public void Schedule(string name, TimeSpan timeOfDay, Action callback)
    {
        // Removing and re-adding moves a replaced task to the end of the dispatch order and gives
        // it a new fired-date state.
        _dailyCallbacks.RemoveAll(candidate => candidate.Name == name);
        _dailyCallbacks.Add(new DailyCallback
        {
            Name = name,
            TimeOfDay = timeOfDay,
            Callback = callback
        });
    }

    /// <summary>
    /// Cancels a previously-registered <see cref="Schedule"/> by name.
    /// No-op if no task with that name exists. Subsequent days that would have
    /// fired will not.
    /// </summary>
    public void Unschedule(string name)
    {
        _dailyCallbacks.RemoveAll(candidate => candidate.Name == name);
    }

    /// <summary>
    /// Invokes every Schedule whose:
    ///   1. LastFiredDate is strictly before the bar's date (= "hasn't fired today")
    ///   2. Bar's TimeOfDay >= schedule's TimeOfDay (= "today's time has been reached")
    /// then records LastFiredDate = bar date. Idempotent — safe even if called
    /// multiple times with the same bar.
    /// </summary>
    private void DispatchTimeRules(DateTime barTimeUtc)
    {
        if (_isWarmingUp)
        {
            return;
        }
        if (barTimeUtc < _scheduleStartTime)
        {
            return;
        }
        // Invoke callbacks in declaration order, over a copy, so a callback may Schedule or
        // Unschedule; a task removed earlier in the same pass does not fire.
        foreach (DailyCallback call in _dailyCallbacks.ToArray())
        {
            if (!_dailyCallbacks.Contains(call))
            {
                continue;
            }
            // Hasn't fired today?
            if (!(barTimeUtc.Date > call.LastFiredDate))
            {
                continue;
            }
            if (!(barTimeUtc.TimeOfDay >= call.TimeOfDay))
            {
                continue;
            }
            // The date is recorded before invoking, so a callback that throws is not retried on
            // later bars of the same date.
            call.LastFiredDate = barTimeUtc.Date;
            try
            {
                call.Callback();
            }
            catch (Exception ex)
            {
                if (_engineLogger != null)
                {
                    _engineLogger.LogError(ex, "Scheduled callback '{Name}' threw", call.Name);
                }
            }
        }
    }

    /// <summary>Starts, or restarts, the native timer registered for one closure.</summary>
    public void StartTimer(TimeSpan interval, Action callback)
    {
        if (interval <= TimeSpan.Zero)
        {
            throw new ArgumentException("Timer interval must be positive.", nameof(interval));
        }
        if (_hasScheduledCallbacks && !_liveExecution && !aad && _config?.HistoricalQuoteExecution == null)
        {
            _hasExecutionEnvelope = true;
            _executionEnvelopeUtc = _currentTime;
        }
        // Timers are matched by delegate equality. Passing a new closure each time creates a new
        // timer instead of restarting the old one.
        NativeTimer? registered = _timers.FirstOrDefault(candidate => candidate.Callback == callback);
        if (registered != null)
        {
            // _runningTimerCount is incremented only on a stopped-to-running transition, so restarting a running
            // timer does not count it twice.
            if (!registered.IsRunning)
            {
                _runningTimerCount++;
            }
            registered.IsRunning = true;
            registered.Interval = interval;
            // The first firing is one interval after Later(_currentTime, _scheduleStartTime). With a 5-minute interval, it falls
            // 5 minutes after that time.
            registered.NextFireUtc = Later(_currentTime, _scheduleStartTime).Add(interval);
            NativeCore.StartTimer(registered.NativeId, interval, Later(_currentTime, _scheduleStartTime));
            return;
        }
        // Ids are taken from _nextTimerId and incremented. Stopped timers stay in _timers, so their ids are
        // reused on restart and never reissued.
        int nativeId = _nextTimerId++;
        var replacement = new NativeTimer
        {
            NativeId = nativeId,
            Interval = interval,
            Callback = callback,
            IsRunning = true,
            NextFireUtc = Later(_currentTime, _scheduleStartTime).Add(interval)
        };
        _timers.Add(replacement);
        _timersByNativeId[nativeId] = replacement;
        _runningTimerCount++;
        NativeCore.StartTimer(nativeId, interval, Later(_currentTime, _scheduleStartTime));
    }

    /// <summary>Stops the native timer registered for one closure.</summary>
    public void StopTimer(Action callback)
    {
        NativeTimer? registered = _timers.FirstOrDefault(candidate => candidate.Callback == callback);
        // Stopping an unknown callback does nothing.
        if (registered == null)
        {
            return;
        }
        // _runningTimerCount is decremented only for a running timer, so repeated stops cannot push it below the
        // number of running timers.
        if (registered.IsRunning)
        {
            _runningTimerCount--;
        }
        registered.IsRunning = false;
        NativeCore.StopTimer(registered.NativeId);
    }

    /// <summary>Stops all native timers.</summary>
    public void StopAllTimers()
    {
        // Entries stay in _timers, so a later StartTimer with the same callback reuses its native id.
        foreach (NativeTimer registered in _timers)
        {
            registered.IsRunning = false;
        }
        _runningTimerCount = 0;
        NativeCore.StopAllTimers();
    }
    #endregion
    #endregion
}
