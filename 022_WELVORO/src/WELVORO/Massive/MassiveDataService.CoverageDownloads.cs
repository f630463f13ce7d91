/*
 * Records download coverage for a symbol's archive, finalizes the second-resolution archive
 * marker, and fetches corporate-action snapshots after a download, adding any failures to the
 * result. Coverage is clamped to the settled period, and bars newer than that are kept as a
 * separate fresh range.
 */
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Linq;
using WELVORO.Massive.Models;
using Microsoft.Extensions.Logging;
using LoadingData = WELVORO.Data.Loading;

namespace WELVORO.Massive
{
    /// <summary>
    /// Massive Data Service - Handles all data operations via Massive.com API
    /// </summary>
    public sealed partial class MassiveDataService : IDisposable
    {
        private async Task DownloadCoverageAsync(
            Symbol symbol,
            MassiveDownloadResolution resolution,
            DateTime from,
            DateTime to,
            long rowCount,
            IReadOnlyList<MarketDataCoverageReceipt> receipts,
            CancellationToken cancellationToken)
        {
            if (rowCount > 0)
                pendingKeys.TryAdd(symbol.Ticker, 0);

            var now = DateTime.UtcNow;
            // Daily data settles by calendar, while intraday data settles at the close of the bar
            // that ended SettlementLag ago.
            var settledThrough = resolution == MassiveDownloadResolution.Daily
                ? GetSettledDailyCoverageThroughUtc(now)
                : GetBarCloseUtc(resolution, now - SettlementLag);

            var requestedTo = to;
            if (to > settledThrough)
                to = settledThrough;

            // Example: from 09:00, to 10:00, settled through 09:45. Then to becomes 09:45, and the
            // fresh range runs from one tick after 09:45 up to 10:00, or up to now if that is
            // earlier.
            var freshFrom = settledThrough < from ? from : settledThrough.AddTicks(1);
            var freshTo = requestedTo < now ? requestedTo : now;
            // A fresh range is only kept for intraday downloads that returned rows and have a
            // non-empty window.
            var freshRange = rowCount > 0 && resolution != MassiveDownloadResolution.Daily && freshFrom <= freshTo
                ? new MarketDataCoverageRange(freshFrom, freshTo)
                : null;

            var archivePath = BuildArchiveFilePath(symbol, resolution);
            var identity = CreateCoverageIdentity(symbol, resolution);

            // The whole request lies after the settled point, so no completed query is recorded.
            // When rows arrived, existing coverage is kept across the archive rewrite along with
            // the fresh range.
            if (to < from)
            {
                if (rowCount > 0)
                {
                    await MarketDataCoverage.PreserveAfterArchiveRewriteAsync(
                        archivePath, identity, receipts, cancellationToken, freshRange).ConfigureAwait(false);
                }
                return;
            }

            // When no rows came back, bars are fetched up to the clamped end before the query is
            // recorded as complete.
            if (rowCount == 0)
                await FetchBarsAsync(symbol, resolution, to, cancellationToken).ConfigureAwait(false);

            await MarketDataCoverage.RecordCompletedQueryAsync(
                archivePath, identity, from, to, rowCount, cancellationToken, receipts, null, freshRange).ConfigureAwait(false);
        }

        private async Task FetchSymbolAsync(Symbol symbol, CancellationToken cancellationToken)
        {
            var markerPath = BuildArchiveFilePath(symbol, MassiveDownloadResolution.Second);
            // The current marker is written before the pending file is removed. If the delete
            // fails, the pending file stays next to the new marker.
            await MassiveSecondArchiveProvenance.RecordCurrentMarkerAsync(markerPath, symbol, cancellationToken).ConfigureAwait(false);

            try
            {
                File.Delete(MassiveSecondArchiveProvenance.PendingPath(markerPath));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                logger?.LogWarning(ex, Resources.Messages.NI(), symbol);
            }
        }

        private async Task<MassiveDownloadResult> ContinueDownloadAsync(
            IReadOnlyList<string> symbols,
            MassiveDownloadResult result,
            CancellationToken cancellationToken)
        {
            // The errors are copied so the incoming result is left unchanged.
            var errors = new Dictionary<string, string>(result.Errors, StringComparer.Ordinal);

            foreach (var ticker in symbols)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    await GetCorporateActionsSnapshotAsync(ticker, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                {
                    var message = string.Concat(Resources.Messages.Ni(), ex.Message);
                    // A ticker that already has an error keeps it, and the new message is appended
                    // on a new line.
                    errors[ticker] = errors.TryGetValue(ticker, out var existing)
                        ? string.Concat(existing, Environment.NewLine, message)
                        : message;
                }
            }

            return new MassiveDownloadResult
            {
                Success = result.Success && errors.Count == 0,
                TotalSymbols = result.TotalSymbols,
                SuccessfulSymbols = result.SuccessfulSymbols - symbols.Count(ticker => !result.Errors.ContainsKey(ticker) && errors.ContainsKey(ticker)),
                TotalBars = result.TotalBars,
                Errors = errors
            };
        }
    }
}
