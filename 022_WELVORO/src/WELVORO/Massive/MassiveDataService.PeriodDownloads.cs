/*
 * Fetches one symbol's trade ticks for a date range, preferring flat files, saves them into the
 * given migration session and returns how many were stored. An empty fetch skips saving and
 * logging and returns zero.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Massive.Models;
using WELVORO.Core.Models;
using WELVORO.Data;
using Microsoft.Extensions.Logging;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
	private async Task<long> DownloadPeriodAsync(Symbol symbol, DateTime fromDate, DateTime toDate, MigrationSession target, CancellationToken ct)
	{
		var list = await GetTradeTicksPreferringFlatFilesAsync(symbol.Ticker, fromDate, toDate, ct).ConfigureAwait(continueOnCapturedContext: false);
		long stored;
		if (list.Count <= 0)
		{
			stored = 0;
		}
		else
		{
			await SaveTradeTicksAsync(symbol, target, list, ct).ConfigureAwait(continueOnCapturedContext: false);
			ILogger<MassiveDataService> log = logger;
			if (log != null)
			{
				// Only fromDate is logged, so a multi-day range shows just its first day.
				Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(log, "Stored {Count:n0} Massive trade ticks for {Symbol} on {Date:yyyy-MM-dd}.", new object[3] { list.Count, symbol, fromDate });
			}
			// The count is returned even when no logger is set.
			stored = list.Count;
		}
		return stored;
	}
}
