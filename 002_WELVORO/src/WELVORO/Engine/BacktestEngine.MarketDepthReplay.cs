// ReSharper disable MemberCanBePrivate.Global

using WELVORO.Core.Models;
using WELVORO.Data.MarketDepth;
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace WELVORO.Engine
{
    /// <summary>
    /// WELVORO.Engine backtest engine.
    /// </summary>
    public sealed partial class BacktestEngine : IAlgorithmExecutionContext
    {
        /// <summary>
        /// Builds a replay runner from every symbol config that has MarketDepthReplay set, after
        /// validating the settings and recording coverage warnings. The runner is stored in aah
        /// only when all symbols were added without throwing.
        /// </summary>
        private void PrepareMarketDepthReplays(
            BacktestConfig config,
            IReadOnlyList<SymbolConfig> symbolConfigs)
        {
            i();

            // Sorting by ticker with an ordinal comparison gives a culture-independent order, and
            // each symbol's position in this list is the index passed to preparedRunner.Add. For
            // example, tickers "MSFT" and "AAPL" get indexes 1 and 0.
            var configuredReplays = symbolConfigs
                .Where(candidate => candidate.MarketDepthReplay is not null)
                .OrderBy(candidate => candidate.Symbol.Ticker, StringComparer.Ordinal)
                .ToList();

            // With no replay configured the method returns before any other check, and aah is left
            // untouched.
            if (configuredReplays.Count is 0)
            {
                return;
            }

            // Depth replay cannot be combined with a historical quote execution setting or an
            // execution quote source. Either one being set throws before any source is read.
            if (config.HistoricalQuoteExecution != null || config.ExecutionQuoteSource is not null)
            {
                throw new ArgumentException(StringTable.jV());
            }

            // When xe does not implement IMarketDepthConsumer, including when xe is null, no books
            // are read. Each configured symbol instead gets a warning in xn and an aai entry
            // carrying that same warning, and aah is not assigned.
            if (xe is not IMarketDepthConsumer)
            {
                foreach (var symbolConfig in configuredReplays)
                {
                    // The type name of xe is inserted, or a fallback string when xe is null.
                    var warning =
                        $"{StringTable.jv()}{symbolConfig.Symbol}{StringTable.jW()}{xe?.GetType().Name ?? StringTable.jw()}{StringTable.jX()}";

                    xn.Add(warning);
                    aai.Add(
                        new MarketDepthReplayStatistics
                        {
                            Symbol = symbolConfig.Symbol,
                            InstrumentId = symbolConfig.InstrumentId,
                            SourceLabel = symbolConfig.MarketDepthReplay!.Source.SourceLabel,
                            Warnings = [warning]
                        });
                }

                return;
            }

            var preparedRunner = new MarketDepthReplayRunner();

            // If validation, source planning or ReadBooks throws for any symbol, the partly filled
            // runner is disposed and the exception rethrown. This releases enumerators already
            // added for earlier symbols.
            try
            {
                for (var index = 0; index < configuredReplays.Count; index++)
                {
                    var symbolConfig = configuredReplays[index];
                    var replayConfig = symbolConfig.MarketDepthReplay!;

                    // Levels must lie in 1..100 inclusive. A value of 0 or 101 throws
                    // ArgumentOutOfRangeException naming config.
                    if (replayConfig.Levels is < 1 or > 100)
                    {
                        throw new ArgumentOutOfRangeException(
                            nameof(config),
                            replayConfig.Levels,
                            $"Market depth replay levels must be positive for {symbolConfig.Symbol}.");
                    }

                    // Remembers the size of xn so that the warnings AddMarketDepthReplaySource
                    // adds for this symbol can be sliced off with Skip and attached to its runner
                    // entry. For example, if xn held 3 entries and planning added 2, entries 3 and
                    // 4 go to this symbol.
                    var warningStart = xn.Count;

                    AddMarketDepthReplaySource(
                        config,
                        symbolConfig.Symbol,
                        replayConfig);

                    // ToList copies the slice into a new list, so warnings added to xn for later
                    // symbols do not appear in this symbol's list.
                    preparedRunner.Add(
                        symbolConfig.Symbol,
                        symbolConfig.InstrumentId,
                        replayConfig.Source.SourceLabel,
                        index,
                        replayConfig.Source.ReadBooks(
                                config.StartDate,
                                config.EndDate,
                                replayConfig.Levels)
                            .GetEnumerator(),
                        xn.Skip(warningStart).ToList());
                }
            }
            catch
            {
                preparedRunner.Dispose();
                throw;
            }

            aah = preparedRunner;
        }

        /// <summary>
        /// Appends one symbol's source warnings to xn in a fixed order. Planning warnings come
        /// first, then a warning when nothing is recorded or part of the period is uncovered, then
        /// one when fewer levels were recorded than requested.
        /// </summary>
        private void AddMarketDepthReplaySource(
            BacktestConfig config,
            Symbol symbol,
            MarketDepthReplayConfig replayConfig)
        {
            var source = replayConfig.Source;

            xn.AddRange(source.PlanningWarnings);

            var openIntervalCalendar = CreateOpenIntervalCalendar(
                config,
                symbol);

            // With no coverage at all, the warning is added when there is no calendar or the
            // calendar has some open time in the range. A range that is entirely closed produces
            // no warning.
            if (source.Coverage.Count is 0)
            {
                if (openIntervalCalendar is null ||
                    MarketDepthRecordingCoverage.OpenDuration(config.StartDate, config.EndDate, openIntervalCalendar) > TimeSpan.Zero)
                {
                    xn.Add(
                        $"{StringTable.jY()}{symbol}{StringTable.IX()}{source.SourceLabel}{StringTable.jy()}{I(config.StartDate)}{StringTable.hW()}{I(config.EndDate)}{StringTable.jZ()}");
                }

                return;
            }

            IReadOnlyList<MarketDepthCoverageSegment> missingSegments = MarketDepthRecordingCoverage
                .Missing(source.Coverage, config.StartDate, config.EndDate);

            if (openIntervalCalendar is not null)
            {
                // Gaps outside open hours are dropped, so closed periods are not reported as
                // missing.
                missingSegments = MarketDepthRecordingCoverage
                    .RestrictToOpenHours(missingSegments, openIntervalCalendar);
            }

            if (missingSegments.Count > 0)
            {
                // The total is the plain span when there is no calendar, or only the open time
                // when there is one, so covered and total are measured the same way.
                var totalDuration = openIntervalCalendar is null
                    ? config.EndDate - config.StartDate
                    : MarketDepthRecordingCoverage.OpenDuration(config.StartDate, config.EndDate, openIntervalCalendar);
                var missingDuration = TimeSpan.FromTicks(
                    missingSegments.Sum(segment => segment.Duration.Ticks));
                var coveredDuration = totalDuration - missingDuration;
                // Guards against division by zero. For example, a total of 10h with 2h 30m missing
                // leaves 7h 30m covered, which is 75%.
                var coveredPercent = totalDuration.Ticks > 0
                    ? coveredDuration.Ticks * 100d / totalDuration.Ticks
                    : 0d;
                // Only the first five segments are listed. With 8 missing segments, 5 are shown
                // and the remaining count of 3 is appended.
                var firstMissingSegments = string.Join(
                    StringTable.Ex(),
                    missingSegments.Take(5).Select(segment => segment.ToString()));
                var moreMissingSegments = missingSegments.Count > 5
                    ? $"{StringTable.jz()}{missingSegments.Count - 5}{StringTable.KA()}"
                    : string.Empty;
                var openHoursSuffix = openIntervalCalendar is not null
                    ? StringTable.Ka()
                    : string.Empty;

                xn.Add(
                    $"{StringTable.jv()}{symbol}{StringTable.IX()}{source.SourceLabel}{StringTable.KB()}{FormatTimeSpan(coveredDuration)}{StringTable.Ir()}{FormatTimeSpan(totalDuration)}{openHoursSuffix}{StringTable.IX()}{coveredPercent.ToString(StringTable.Kb(), CultureInfo.InvariantCulture)}{StringTable.KC()}{I(config.StartDate)}{StringTable.hW()}{I(config.EndDate)}{StringTable.Kc()}{firstMissingSegments}{moreMissingSegments}{StringTable.Jy()}"
                    + StringTable.KD());
            }

            // Warns only when the source reports a positive recorded level count below the
            // requested one. Recording 5 levels with 10 requested warns, while a reported 0 does
            // not.
            if (source.RecordedLevels > 0 && source.RecordedLevels < replayConfig.Levels)
            {
                xn.Add(
                    $"{StringTable.jv()}{symbol}{StringTable.Kd()}{source.RecordedLevels}{StringTable.KE()}{replayConfig.Levels}{StringTable.gU()}{StringTable.Ke()}{source.RecordedLevels}{StringTable.Co()}");
            }
        }

        /// <summary>
        /// Picks the open-hours test in priority order: the trading-hours function when enforcement
        /// is on for the symbol, then an xl schedule covering the ticker, then the equity session
        /// calendar. A null result means no open-hours restriction.
        /// </summary>
        private Func<DateTime, bool>? CreateOpenIntervalCalendar(
            BacktestConfig config,
            Symbol symbol)
        {
            var tradingHoursOpen = config.TradingHoursOpenFunction;

            // A null ShouldEnforceTradingHours counts as not enforcing.
            if (tradingHoursOpen is not null &&
                (config.ShouldEnforceTradingHours?.Invoke(symbol) ?? false))
            {
                return time => tradingHoursOpen(symbol, time);
            }

            if (xl.TryGetValue(symbol, out var schedule) && schedule.Covers(symbol.Ticker))
            {
                return time => schedule.IsOpen(time);
            }

            var calendar = config.EquitySessionCalendar;

            if (calendar is null)
            {
                return null;
            }

            return calendar.IsOpen;
        }

        /// <summary>
        /// For example, 1 day 2h 30m gives "1d 2h 30m", 90 minutes gives "1h 30m", and 45 seconds
        /// gives "0m 45s".
        /// </summary>
        private static string FormatTimeSpan(TimeSpan value)
        {
            if (value.TotalDays >= 1)
            {
                return $"{(int)value.TotalDays}d {value.Hours}h {value.Minutes}m";
            }

            if (value.TotalHours >= 1)
            {
                return $"{(int)value.TotalHours}h {value.Minutes}m";
            }

            return $"{(int)value.TotalMinutes}m {value.Seconds}s";
        }

        /// <summary>
        /// True only when a runner exists and its next pending depth timestamp is strictly earlier
        /// than the given time.
        /// </summary>
        private bool HasPendingMarketDepthBefore(DateTime timestamp) =>
            aah is { } runner &&
            runner.TryGetNextTimestampTicks(out var timestampTicks) &&
            timestampTicks < timestamp.Ticks;

        /// <summary>
        /// Exclusive variant: delivers snapshots strictly before nextTimestamp, with no
        /// cancellation check, and does nothing when aah is null.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void AdvanceMarketTimeThrough(DateTime nextTimestamp)
        {
            var runner = aah;

            if (runner is not null)
            {
                AdvanceMarketTimeThrough(
                    runner,
                    nextTimestamp.Ticks);
            }
        }

        /// <summary>
        /// Inclusive variant: also delivers snapshots stamped exactly at nextTimestamp, and checks
        /// the token before each one.
        /// </summary>
        private void AdvanceMarketTimeThrough(
            DateTime nextTimestamp,
            CancellationToken cancellationToken)
        {
            var runner = aah;

            if (runner is not null)
            {
                AdvanceMarketTimeThrough(
                    runner,
                    nextTimestamp.Ticks,
                    inclusive: true,
                    cancellationToken: cancellationToken);
            }
        }

        private void AdvanceMarketTimeThrough(
            MarketDepthReplayRunner runner,
            long nextTimestampTicks,
            bool inclusive = false,
            CancellationToken cancellationToken = default)
        {
            // The cast relies on aah being assigned only after xe passed the IMarketDepthConsumer
            // check in PrepareMarketDepthReplays.
            var consumer = (IMarketDepthConsumer)xe;

            // The loop stops when xr is set, the runner is exhausted, or the bound is reached. For
            // example, with pending ticks 100 and 200 and a bound of 200, the exclusive call
            // delivers only 100, while the inclusive call delivers both.
            while (!xr &&
                   runner.TryGetNextTimestampTicks(out var timestampTicks) &&
                   (timestampTicks < nextTimestampTicks || (inclusive && timestampTicks == nextTimestampTicks)))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Runner ticks are interpreted as UTC.
                var timestamp = new DateTime(timestampTicks, DateTimeKind.Utc);

                A((DateTime?)timestamp);
                var (symbol, snapshot) = runner.TakeCurrentTimestamp();

                if (c(timestamp))
                {
                    wg?.LogInformation(StringTable.Kh());
                    xe?.OnWarmupComplete();
                }

                // xb only moves forward, so an earlier snapshot timestamp leaves it unchanged and
                // NativeCore.AdvanceTime receives a non-decreasing value.
                if (timestamp > xb)
                {
                    xb = timestamp;
                }

                NativeCore.AdvanceTime(xb);
                // The consumer receives the snapshot after the time update and after any warmup
                // notification for this timestamp.
                consumer.OnMarketDepth(
                    symbol,
                    snapshot);
            }
        }
    }
}
