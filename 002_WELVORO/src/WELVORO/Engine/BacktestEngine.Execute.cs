/*
 * Runs a backtest driven by historical quotes. It checks the configuration, resets quote state and
 * loads bars for the warmup and test window. It then steps a UTC clock one minute at a time
 * through the end date. At each step it advances the native core, works open, pre-bar and expiring
 * orders, feeds every bar that has closed to ProcessBars, and fetches the next minute of quotes
 * while the session is open. Order events are drained after each stage, so each stage sees the
 * results of the one before it.
 */
using WELVORO.Core;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Engine.Native;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WELVORO.Engine;

#pragma warning disable CA1416

/// <summary>
/// Simulation host for deterministic historical replay.
/// Loads historical bars, advances the native core clock, and drives the managed order lifecycle.
/// </summary>
public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
	public async Task ExecuteAsync(
		BacktestConfig config,
		IReadOnlyList<SymbolConfig> symbolConfigs,
		CancellationToken cancellationToken = default)
	{
		HistoricalQuoteExecutionConfig quoteConfig = config.HistoricalQuoteExecution
			?? throw new ArgumentException(BacktestExecutionErrors.HistoricalQuoteExecutionConfigurationMissing);
		// Validation happens before any engine state is cleared, so a bad configuration leaves the
		// previous run's state untouched.
		quoteConfig.Validate();
		if (config.ExecutionQuoteSource is not { } quoteSource)
		{
			throw new ArgumentException(BacktestExecutionErrors.HistoricalQuoteExecutionSourceMissing);
		}
		// Throws unless a session calendar is set, bar-close fills, end-of-run closing and
		// broker-managed execution are all off, no symbol is an equity and no account has a tax
		// adjustment policy.
		if (config.EquitySessionCalendar is null
			|| config.FillMarketOrdersOnBarClose
			|| config.ClosePositionsOnEnd
			|| config.BrokerManagedExecution
			|| symbolConfigs.Any(static symbol => symbol.AssetClass == AssetClass.Equity)
			|| config.ExecutionAccounts.Any(static account => account.TaxAdjustmentPolicy is not null))
		{
			throw new ArgumentException(BacktestExecutionErrors.EquitySessionCalendarMissing);
		}
		if (config.ExecutionAccounts.Any(static account => account.Simulation is not null)
			|| config.MaxDrawdownStopPct is not null
			|| config.MaxDrawdownFromStartPct is not null)
		{
			throw new ArgumentException(BacktestExecutionErrors.AccountSimulationManagedExecutionRequired);
		}
		// Clears quote state left by an earlier run so it cannot leak into this replay.
		_quoteStates.Clear();
		_quoteGaps.Clear();
		_pendingQuoteFills.Clear();
		_lastQuoteMark = null;
		decimal? testedMaxGapSeconds = quoteConfig.ResolveMaxQuoteGapSeconds();
		NativeCore.EnablePriceStateReadCache();
		// Converts seconds to whole nanoseconds, dropping any fraction below a nanosecond; for
		// example, 1.5 seconds becomes 1_500_000_000.
		_maxQuoteGapNanos = testedMaxGapSeconds is null
			? null
			: (long)decimal.Floor(testedMaxGapSeconds.Value * 1_000_000_000m);
		_quoteExecutionAudit = new HistoricalQuoteExecutionAudit
		{
			SourceIdentity = quoteSource.ProvenanceIdentity,
			Mode = quoteConfig.Mode,
			MaxQuoteGapSeconds = testedMaxGapSeconds,
			Limitation = quoteConfig.Mode == HistoricalQuoteExecutionModes.NativeOrderFaithfulLimitationAdmitted
				? testedMaxGapSeconds is null
					? HistoricalQuoteExecutionLimitations.UntestedNativeCoreContract
					: HistoricalQuoteExecutionLimitations.TestedWithoutNativeCoreQuoteAdmissionContract
				: null,
			MarketOrderRejections = quoteConfig.MissingQuotePolicy == HistoricalQuoteMissingPolicies.Reject
				? new HistoricalQuoteRejectionAudit()
				: null
		};
		if (HistoricalQuoteValuationCache)
		{
			_broker.EnableHistoricalQuoteValuationCache(ResolveSymbolSlot, ResolveSlotQuoteNanos);
		}

		// Bars are loaded from before StartDate so that indicators can warm up.
		DateTime effectiveStartDate = config.StartDate.AddDays(-config.WarmupDays);

		// Load and sort historical bars
		List<(Symbol Symbol, IReadOnlyList<Bar> Bars)> allBars =
			await LoadAndSortBarsAsync(
				config,
				symbolConfigs,
				effectiveStartDate,
				cancellationToken);

		// Create bar cursors for each symbol
		BacktestCursorState cursorState;
		_cursorState = cursorState = new BacktestCursorState();
		foreach (SymbolConfig symbolConfig in symbolConfigs)
		{
			// A cached bar book takes priority; otherwise Single throws if the loaded set lacks
			// the symbol or holds it twice.
			IReadOnlyList<Bar> normalized = _cachedBarBooks.TryGetValue(symbolConfig.Symbol, out CachedBarBook cachedBook)
				? cachedBook.Bars
				: allBars.Single(bookPair => bookPair.Symbol.Equals(symbolConfig.Symbol)).Bars;
			cursorState.RegisterSymbol(symbolConfig, normalized);
		}

		BacktestRunStats runStats = new()
		{
			TotalBars = allBars.Sum(static pair => (long)pair.Bars.Count)
		};
		Dictionary<Symbol, DateTime> lastCloseTimes = new();
		List<Bar> minuteBars = new(symbolConfigs.Count);

		// Replay minute by minute from the start of the warmup window
		for (DateTime minute = new(effectiveStartDate.Ticks - (effectiveStartDate.Ticks % TimeSpan.TicksPerMinute), DateTimeKind.Utc);
			minute <= config.EndDate;
			minute = minute.AddMinutes(1))
		{
			if (!_cancellationSuppressed)
			{
				cancellationToken.ThrowIfCancellationRequested();
			}
			// Clamps the first step forward to the true warmup start, so 09:30:00 becomes
			// 09:30:20.
			DateTime time = minute < effectiveStartDate ? effectiveStartDate : minute;
			// When StartDate falls inside this minute, the step is pinned to StartDate so that
			// quote priming happens exactly at the test start.
			if (HistoricalEventQuotesEnabled
				&& time < config.StartDate
				&& minute.AddMinutes(1) > config.StartDate)
			{
				time = config.StartDate;
			}
			AdvanceQuoteValidity(time);
			if (HistoricalEventQuotesEnabled
				&& !_eventQuotesPrimed
				&& time >= config.StartDate)
			{
				await PrimeHistoricalQuotesAsync(
					quoteSource,
					cursorState.OrderedSymbols,
					time,
					cancellationToken);
				_eventQuotesPrimed = true;
			}
			AdvanceSimulationClock(time, null, false);
			_currentTime = time;
			NativeCore.AdvanceTime(time);

			// Inform algorithm that warmup is complete
			if (IsWarmupCompletedAt(time))
			{
				_algorithm?.OnWarmupComplete();
			}
			OnQuoteValidity(time);
			UpdateOpenOrders(time);
			DrainOrderEvents();
			OnPreBar(time);
			DrainOrderEvents();
			foreach (SymbolConfig symbolConfig in cursorState.OrderedSymbols)
			{
				_broker.ExpireOrdersThrough(symbolConfig.Symbol, time);
			}
			DrainOrderEvents();

			// Collect every bar that has closed by this minute
			minuteBars.Clear();
			foreach (BarCursor cursor in cursorState.Cursors.Values)
			{
				// Because each cursor's Index only moves forward, each bar is delivered once, at
				// the first step whose time reaches its EndTime.
				while (cursor.Index < cursor.Bars.Count
					&& cursor.Bars[cursor.Index].EndTime <= time)
				{
					minuteBars.Add(cursor.Bars[cursor.Index++]);
				}
			}
			if (minuteBars.Count > 0)
			{
				// Orders bars from different symbols by CompareBars instead of by dictionary
				// enumeration order.
				minuteBars.Sort(CompareBars);
				ProcessBars(
					minuteBars,
					config,
					lastCloseTimes,
					false,
					cancellationToken,
					true,
					false,
					cursorState.Timeframes,
					runStats,
					false,
					null,
					null,
					false);
			}
			DrainOrderEvents();
			FlushBarCallbacks();

			// Load quotes for the next minute while the session is open
			if (!_quoteLoadingSuspended
				&& config.EquitySessionCalendar!.IsOpen(time)
				&& time < config.EndDate)
			{
				// The quote window covers the following minute, clipped so it never passes
				// EndDate.
				DateTime windowEnd = minute.AddMinutes(1);
				if (windowEnd > config.EndDate)
				{
					windowEnd = config.EndDate;
				}
				await LoadHistoricalQuotesAsync(
					quoteSource,
					cursorState,
					minute,
					windowEnd,
					cancellationToken);
			}
		}
		CompleteRun(runStats);
		PublishRunStatistics(runStats);
		// Drops the cursor state once the statistics have been published.
		_cursorState = null;
	}
}
