/*
 * Downloads historical trades for a symbol and reports how many were stored. In crypto mode trades
 * are fetched over a clamped range, loaded as quotes, and the range is recorded in the history
 * store; otherwise trades go to the quote archive. DownloadRangeAsync trims and clamps a requested
 * range, runs a caller-supplied count provider per range, records each completed query in
 * MarketDataCoverage and sums the counts.
 */
using App.Collections;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaDataService : IDisposable
{
	/// <summary>Downloads the trades of a range, stores them and returns how many were stored.</summary>
	public async Task<long> DownloadTradesAsync(Symbol symbol, DateTime fromUtc, DateTime toUtc, CancellationToken ct = default)
	{
		if (configuration.UseCrypto)
		{
			var (startUtc, endUtc) = GetClampedRange(fromUtc, toUtc, null);
			var bars = await FetchTradesAsync(symbol.Ticker, startUtc, endUtc, ct).ConfigureAwait(false);
			await historyStore.LoadQuotesAsync(symbol.Ticker, bars, ct).ConfigureAwait(false);
			await historyStore.LoadRangeAsync(symbol.Ticker, Resources.Messages.eG(), startUtc, endUtc, ct, bars.Count).ConfigureAwait(false);
			return bars.Count;
		}

		var trades = await GetTradesAsync(symbol.Ticker, fromUtc, toUtc, ct).ConfigureAwait(false);
		// An empty result returns zero without touching the archive.
		if (trades.Count == 0) return 0L;
		await quoteArchive.Value.WriteBarsAsync(symbol.Ticker, symbol.AssetClass, trades, ct).ConfigureAwait(false);
		return trades.Count;
	}

	/// <summary>Runs the count provider for each range to load, records the completed ranges and returns the total count.</summary>
	private async Task<long> DownloadRangeAsync(Symbol symbol, AlpacaDownloadResolution resolution, DateTime fromUtc, DateTime toUtc, CancellationToken ct, Func<DateTime, DateTime, Task<long>> countProvider, bool forceReload)
	{
		fromUtc = ToUtcInstant(fromUtc);
		toUtc = ToUtcInstant(toUtc);
		if (!configuration.UseCrypto)
		{
			_ = StoreFeed;
			var availableUntil = utcClock() - HistoryDelay;
			long barTicks = resolution == AlpacaDownloadResolution.Daily ? TimeSpan.TicksPerDay
				: resolution == AlpacaDownloadResolution.Minute ? TimeSpan.TicksPerMinute : 0L;
			// The end is floored to a bar boundary minus one tick, so an unfinished bar is
			// excluded; e.g. minute bars with availableUntil 10:05:30 give 10:04:59.9999999.
			var lastCompleteUtc = barTicks > 0L
				? new DateTime(availableUntil.Ticks - availableUntil.Ticks % barTicks, DateTimeKind.Utc).AddTicks(-1L)
				: availableUntil;
			if (toUtc > lastCompleteUtc) toUtc = lastCompleteUtc;
		}

		long? step = resolution == AlpacaDownloadResolution.Daily ? TimeSpan.TicksPerDay
			: resolution == AlpacaDownloadResolution.Minute ? TimeSpan.TicksPerMinute : null;
		(fromUtc, toUtc) = GetClampedRange(fromUtc, toUtc, step);
		// A range emptied by trimming or clamping yields zero and records no coverage.
		if (toUtc < fromUtc) return 0L;

		var coverageKey = BuildArchivePath(symbol, resolution);
		var coverageIdentity = BuildCoverageIdentity(symbol, resolution);
		// With forceReload only ranges reported as uncovered are queried; otherwise the whole
		// range is one query.
		IReadOnlyList<MarketDataCoverageRange> ranges = forceReload
			? MarketDataCoverage.GetUncoveredRanges(coverageKey, coverageIdentity, fromUtc, toUtc)
			: new SingleItemList<MarketDataCoverageRange>(new MarketDataCoverageRange(fromUtc, toUtc));

		long totalCount = 0L;
		foreach (var range in ranges)
		{
			// Receipts are read before each query and handed to the record call.
			var receipts = MarketDataCoverage.Read(coverageKey, coverageIdentity);
			var queryCount = await countProvider(range.FromUtc, range.ToUtc).ConfigureAwait(false);
			await MarketDataCoverage.RecordCompletedQueryAsync(coverageKey, coverageIdentity, range.FromUtc, range.ToUtc, queryCount, ct, receipts).ConfigureAwait(false);
			totalCount += queryCount;
		}
		return totalCount;
	}
}
