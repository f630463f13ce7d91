/*
 * Runs one backtest of an algorithm against a configuration and helps move an event stream cursor
 * forward to a target time. RunAsync prepares the run, runs any requested warmup passes, loads
 * tradeable symbol data and corporate actions, checks data availability, then initializes and
 * starts the algorithm before handing the main loop to RunInternalAsync. After the loop it
 * finishes the algorithm, optionally closes open trades, settles swap positions and builds the
 * result. Shared fields such as _currentDate, _stopRequested and the warmup flags carry state
 * between these steps.
 */
using WELVORO.Core.Configuration;
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Engine.Execution;
using WELVORO.Engine.Portfolio;
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine
{
    public sealed partial class BacktestEngine : IAlgorithmExecutionContext
    {
        private enum HistoricalEventQuoteProblem
        {
            None = 0,
            MissingQuote = 1,
            InvalidQuote = 2,
            StaleQuote = 3,
            OutsideSession = 4
        }

        private enum CorporateActionTimelineKind
        {
            Split = 0,
            DividendEntitlement = 1,
            DividendPayment = 2
        }

        private interface IPendingWorkQueue
        {
            Task Completion { get; }

            void Complete();

            Task DrainAsync();
        }

        public async Task<BacktestResult> RunAsync(
            IAlgorithm algorithm,
            BacktestConfig config,
            CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(algorithm);
            ArgumentNullException.ThrowIfNull(config);
            // The scope is disposed when RunAsync exits, whether it returns or throws.
            using var runScope = RunEntityIdScope.Begin();

            _algorithm = algorithm;
            _isRunning = true;

            try
            {
                PrepareRun(config, false);

                await RunWarmupAsync(config, ct).ConfigureAwait(false);
                await FetchInitialTradeableSymbolDataAsync(config, ct, null, null, null).ConfigureAwait(false);
                await PreLoadTickerCorporateActionAsync(config, ct, null, null).ConfigureAwait(false);

                ValidateSymbolMarketDataAvailability(config);

                _currentDate = config.StartDate;
                AdvanceTime(config.StartDate);
                // Database entity ids are switched on only after warmup and data loading, and the
                // finally block switches them off again even when the run fails.
                RunEntityIdScope.SwitchDbMode(_useDatabaseEntityIds);

                Logger?.LogInformation(
                    "Backtest started: {StartDate} to {EndDate}",
                    config.StartDate, config.EndDate);

                algorithm.Initialize(this);
                // This is true only in grouped data slice dispatch mode, so OnBar skips indicator
                // updates in that mode.
                algorithm.SkipIndicatorUpdateInOnBar =
                    config.AlgorithmDispatchMode == AlgorithmDispatchMode.GroupedDataSlice;
                _messageBus.Publish(new StartEvent(config.StartDate));
                algorithm.OnStart();
                MarkRunStarted();

                await RunInternalAsync(config, ct);

                // A stopped run ends at the recorded stop time, or the current date if none was
                // recorded; otherwise ResolveRunEndDate chooses between the configured end and the
                // date reached.
                DateTime endDate = _stopRequested
                    ? (_stoppedAt ?? _currentDate)
                    : ResolveRunEndDate(config.EndDate, _currentDate);
                AdvanceTime(endDate);
                _currentDate = endDate;
                // The open swap positions are captured before the finish callback and any trade
                // closing, and this snapshot is what gets settled.
                var openSwapPositions = _position.GetOpenSwapPositions();

                InvokeAlgorithmCallback(() => FinishAlgorithm(algorithm));

                // A null TerminalPositionHandling counts as not marking open positions, so trades
                // are closed whenever ClosePositionsOnEnd is set.
                if (config.ClosePositionsOnEnd && config.TerminalPositionHandling?.MarksOpen != true)
                {
                    _position.CloseAllOpenTrades(ResolveTerminalCloseQuote);
                }

                SettleOpenSwapPositions(config, endDate, openSwapPositions);
                Logger?.LogInformation("Backtest completed");

                return BuildResult(config);
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "Error occurred");
                _messageBus.Publish(new ErrorEvent(_currentDate, ex));
                algorithm.OnError(ex);
                // The error event and OnError callback run first, then the original exception
                // propagates with its stack intact.
                throw;
            }
            finally
            {
                RunEntityIdScope.SwitchDbMode(false);
                _isRunning = false;
                if (algorithm is IRunScopedAlgorithm runScopedAlgorithm)
                    runScopedAlgorithm.DetachFromExecutionContext();
            }
        }

        private async Task RunWarmupAsync(
            BacktestConfig config,
            CancellationToken ct)
        {
            // The flag is cleared before each pass, so a pass that requests warmup again triggers
            // another iteration. That later pass resumes from _warmupResumeDate instead of
            // starting fresh.
            while (_warmupRequested && !_stopRequested)
            {
                DateTime? resumeFrom = _warmupStarted ? _warmupResumeDate : null;
                _warmupRequested = false;
                _warmupResumeDate = null;
                _warmupStarted = true;

                // Symbols with a blank ticker are left out of warmup.
                var symbolsToWarmup = config.Symbols
                                            .Where(x => string.IsNullOrWhiteSpace(x.Symbol.Ticker) == false)
                                            .ToList();
                RegisterWarmupSymbols(symbolsToWarmup);

                if (resumeFrom.HasValue)
                {
                    var resumeDate = resumeFrom.Value;
                    _currentDate = resumeDate;
                    NativeCore.AdvanceTime(resumeDate);
                }

                try
                {
                    // A pass that ends by throwing WarmupFinished is treated as a normal finish,
                    // and the loop then rechecks the request flags.
                    await RunWarmupPassAsync(config, symbolsToWarmup, ct, resumeFrom).ConfigureAwait(false);
                }
                catch (WarmupFinished)
                {
                }
            }
        }

        /// <summary>
        /// Advances until the current event is at or after the target and, if a minimum observation
        /// is set, its source timestamp reaches it; returns false if the stream runs out, including
        /// immediately when hasMore is false. With a target of 10:00, an event at 9:59 is skipped,
        /// and so is a 10:00 event whose source nanoseconds fall below the minimum.
        /// </summary>
        private static async Task<bool> SkipToTimestampAsync(
            bool hasMore,
            EventStreamCursor cursor,
            DateTime targetTimestamp,
            DateTime rangeStart,
            DateTime rangeEnd)
        {
            while (hasMore)
            {
                if (cursor.Current.TimestampUtc >= targetTimestamp)
                {
                    long? minimumObservation = cursor.MinimumObservationNanoseconds;
                    if (!minimumObservation.HasValue
                        || cursor.Current.SourceTimestampNanoseconds >= minimumObservation.GetValueOrDefault())
                    {
                        return true;
                    }
                }

                hasMore = await cursor.AdvanceAsync(rangeStart, rangeEnd);
            }

            return false;
        }
    }
}
