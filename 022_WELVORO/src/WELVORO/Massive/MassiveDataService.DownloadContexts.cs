/*
 * Saves downloaded trade ticks one day at a time and defines small state-holding helpers for day
 * filtering, coverage ranges, batch loading and page callbacks. SaveNextDayAsync takes the oldest
 * pending day and awaits its tick load. For each symbol slice it trims the ticks to the slice's
 * requested range and writes them to a migration archive or the normal tick store. It then records
 * coverage for that day's window and reports progress. A failure stored in Metadata makes later
 * days skip that ticker.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using WELVORO.Data.Loading;
using WELVORO.Massive.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
	private sealed partial class TradeTickDownloadContext
	{
		internal async Task SaveNextDayAsync()
		{
			(DateTime currentDay, List<DownloadItem> symbolSlices, Task<Dictionary<string, List<MassiveTradeTick>>> pending) = PendingBatches.Dequeue();
			// The load for this day may still be running; awaiting here is where its result is
			// joined.
			Dictionary<string, List<MassiveTradeTick>> results = await pending.ConfigureAwait(false);
			foreach (DownloadItem slice in symbolSlices) {
				DownloadCursor cursor = new() { request = slice };
				CancelToken.ThrowIfCancellationRequested();
				if (Metadata.ContainsKey(cursor.request.Symbol.Ticker)) {
					continue;
				}
				// A middle day of a multi-day slice uses midnight through ToEndOfDayUtc. The first
				// and last days use the slice's exact From and To times. For example, a slice
				// starting at 14:30 begins its first window at 14:30, not at midnight.
				DateTime windowStart = currentDay == cursor.request.From.Date ? cursor.request.From : currentDay;
				DateTime windowEnd = currentDay == cursor.request.To.Date ? cursor.request.To : ToEndOfDayUtc(currentDay);
				results.TryGetValue(cursor.request.Symbol.Ticker, out List<MassiveTradeTick>? found);
				// A ticker missing from the results gives an empty list, so coverage is still
				// recorded for the window with a count of zero.
				List<MassiveTradeTick> trades = (found ?? new List<MassiveTradeTick>()).Where(cursor.IsWithinRange).ToList();
				try {
					string requestKey = Service.BuildArchiveFilePath(cursor.request.Symbol, MassiveDownloadResolution.Tick);
					MarketDataCoverageIdentity sessionKey = Service.CreateCoverageIdentity(cursor.request.Symbol, MassiveDownloadResolution.Tick);
					// Existing receipts are read before anything is written and then handed to
					// DownloadCoverageAsync.
					IReadOnlyList<MarketDataCoverageReceipt> receipts = MarketDataCoverage.Read(requestKey, sessionKey, null);
					if (trades.Count > 0) {
						if (cursor.request.Migration != null) {
							await cursor.request.Migration.Archive.WriteAsync(trades, CancelToken).ConfigureAwait(false);
							cursor.request.Migration.Queries.Add((windowStart, windowEnd, trades.Count));
						} else {
							await Service.SaveTradeTicksAsync(cursor.request.Symbol, null, trades, CancelToken).ConfigureAwait(false);
						}
					}

					// Coverage is recorded even when no trades were found, so a resumed run can
					// treat an empty day as done.
					await Service.DownloadCoverageAsync(cursor.request.Symbol, MassiveDownloadResolution.Tick, windowStart, windowEnd, trades.Count, receipts, CancelToken).ConfigureAwait(false);
					ProcessedCount += trades.Count;
				} catch (Exception exception) when (exception is not OperationCanceledException || !CancelToken.IsCancellationRequested) {
					Metadata[cursor.request.Symbol.Ticker] = exception.Message;
					Service.logger?.LogError(exception, Resources.Messages.Rv(), cursor.request.Symbol);
				}
			}

			// BatchIndex counts finished days and is reported against State as the total number of
			// periods.
			BatchIndex++;
			Service.logger?.LogInformation(Resources.Messages.RW(), currentDay, symbolSlices.Count, ProcessedCount, BatchIndex, State);
			Service.RaiseProgress(new MassiveDownloadProgressEvent
			{
				Symbol = string.Join(Resources.Messages.Rw(), symbolSlices.Select(item => item.Symbol.Ticker)),
				Resolution = MassiveDownloadResolution.Tick,
				CompletedSymbols = 0,
				TotalSymbols = Symbols.Count,
				BarsDownloaded = ProcessedCount,
				CompletedPeriods = BatchIndex,
				TotalPeriods = State,
				CurrentPeriod = currentDay.ToString(Resources.Messages.W(), CultureInfo.InvariantCulture),
			}, ProgressCallback);
		}
	}

	private sealed class DateFilter
	{
		public DateTime periodStart;
		public TradeTickDownloadContext downloader = null!;

		internal bool IsPeriodUncovered(DownloadItem slice)
		{
			// Days outside the slice's date span count as covered, so no download is requested for
			// them.
			if (periodStart < slice.From.Date || periodStart > slice.To.Date) {
				return false;
			}
			// Migrations and runs without resume always download, ignoring any existing coverage.
			if (slice.Migration != null || !downloader.Request.ResumeIfPossible) {
				return true;
			}
			// The checked window is clipped the same way as in SaveNextDayAsync, so partial first
			// and last days are tested on their exact times.
			return !MarketDataCoverage.Covers(
				downloader.Service.BuildArchiveFilePath(slice.Symbol, MassiveDownloadResolution.Tick),
				downloader.Service.CreateCoverageIdentity(slice.Symbol, MassiveDownloadResolution.Tick),
				periodStart == slice.From.Date ? slice.From : periodStart,
				periodStart == slice.To.Date ? slice.To : ToEndOfDayUtc(periodStart),
				null);
		}
	}

	private sealed class DownloadCursor
	{
		public DownloadItem request;

		internal bool IsWithinRange(MassiveTradeTick tick)
		{
			// Both bounds are inclusive, so a tick stamped exactly at From or To is kept.
			return tick.TimestampUtc >= request.From && tick.TimestampUtc <= request.To;
		}
	}

	private sealed class CoverageRangeFactory
	{
		public DateTime periodStart;
		public TradeTickDownloadContext downloader = null!;

		internal MarketDataCoverageRange CreateCoverageRange(DownloadItem slice)
		{
			return new MarketDataCoverageRange(
				periodStart == slice.From.Date ? slice.From : periodStart,
				periodStart == slice.To.Date ? slice.To : ToEndOfDayUtc(periodStart));
		}
	}

	private sealed class BatchLoader
	{
		public Dictionary<string, MarketDataCoverageRange> coverage = null!;
		public CoverageRangeFactory rangeFactory = null!;

		internal async Task<Dictionary<string, List<MassiveTradeTick>>> LoadAsync()
		{
			try {
				return await rangeFactory.downloader.Service.ReadTicksByTickerAsync(coverage, rangeFactory.downloader.CancelToken).ConfigureAwait(false);
			} finally {
				// The Throttle slot is released in finally, so a failed or cancelled read still
				// frees it for the next batch.
				rangeFactory.downloader.Throttle.Release();
			}
		}
	}

	private sealed class PageCallbacks
	{
		public CoverageRecorder loader = null!;
		public int? limit;
		public Action<JsonElement, int, bool> onProgress = null!;

		internal void OnPage(JsonElement page, int count, bool isLast)
		{
			// Each page is passed on with the configured limit so the recorder can check whether
			// the download finished.
			loader.ReadCompletionProof(page, count, isLast, limit);
		}
	}

	private sealed class DownloadRequest
	{
		public string Symbol = null!;
		public string coverageKey = null!;
		public DateTime from;
		public DateTime to;
		public CancellationToken cancellationToken;
		public List<MassiveAggregateBar> bars = null!;
	}

	private sealed partial class ChunkRequest
	{
		public DateTime chunkStart;
		public bool BarsDone;
		public bool BarsCanceled;
		public DownloadRequest request = null!;
		public Action callback = null!;
	}
}
