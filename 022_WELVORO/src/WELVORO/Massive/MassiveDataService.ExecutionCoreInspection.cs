/*
 * Collects REST records, inspects stored execution-core quote archives and confirms that bar data
 * for a ticker can be found before it is marked as pending. The bar check tries cheaper local
 * evidence first and then remote sources in turn, throwing only when none of them confirms the
 * ticker.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Massive.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.Massive;

/// <summary>
/// Provides high-level methods for downloading market data via Massive.com REST API.
/// </summary>
public sealed partial class MassiveDataService : IDisposable
{
    private async Task<IReadOnlyList<JsonElement>> GetJsonRecordsAsync(string query, IReadOnlyDictionary<string, string> parameters, CancellationToken cancellationToken)
    {
        // Buffers the whole asynchronous stream, so callers get every record only after
        // enumeration finishes.
        var items = new List<JsonElement>();
        await foreach (var item in RestClient.EnumerateElements(query, parameters, cancellationToken))
        {
            items.Add(item);
        }
        return items;
    }

    private async Task<MassiveQuoteArchive.Summary> InspectExecutionCoreArchiveAsync(string symbol, DateTime dateUtc, CancellationToken cancellationToken)
    {
        // Only UTC-kind dates are accepted; local or unspecified kinds are rejected.
        if (dateUtc.Kind != DateTimeKind.Utc)
        {
            throw new ArgumentException(Resources.Messages.kt(), Resources.Messages.kU());
        }
        // The manifest supplies the symbol, start time and generation that locate the archive file
        // inspected next.
        var manifest = await ReadQuoteArchiveAsync(symbol, dateUtc, QuoteArchiveDirectory, true, false, cancellationToken, MassiveQuoteStorageMode.ExecutionCore).ConfigureAwait(continueOnCapturedContext: false);
        return await MassiveQuoteArchive.InspectAsync(Path.Combine(MassiveQuoteArchive.BuildArchivePath(QuoteArchiveDirectory, manifest.Symbol, manifest.StartUtc), $"{manifest.Generation}{Resources.Messages.Kh()}"), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }

    private async Task FetchBarsAsync(Symbol symbol, MassiveDownloadResolution resolution, DateTime dateUtc, CancellationToken cancellationToken)
    {
        var ticker = symbol.Ticker;
        // Tickers already confirmed are skipped. A ticker is added only after a successful check,
        // so a failed ticker is checked again on a later call.
        if (pendingKeys.ContainsKey(ticker)) return;

        // Daily requests keep the UTC date; other resolutions use the market-time-zone clock for
        // the as-of parameter.
        var asOf = resolution == MassiveDownloadResolution.Daily
            ? dateUtc
            : TimeZoneInfo.ConvertTimeFromUtc(dateUtc, marketTimeZone);
        var archivePath = BuildArchiveFilePath(symbol, resolution);
        var identity = CreateCoverageIdentity(symbol, resolution);
        var parameters = new Dictionary<string, string> { [Resources.Messages.ku()] = asOf.ToString(Resources.Messages.W(), CultureInfo.InvariantCulture) };

        // If the local archive's provenance already lists this coverage identity, the remote
        // checks below are skipped.
        var unknown = !MarketDataCoverage.ReadArchiveBoundProvenance(archivePath).Contains(identity);
        if (unknown)
        {
            // Each fallback runs only while nothing has confirmed the ticker: first a page with
            // the as-of parameter, then one without it, then an archive lookup.
            unknown = !(await ReadPageAsync(ticker, cancellationToken, parameters).ConfigureAwait(false)).HasValue;
        }
        if (unknown)
        {
            unknown = !(await ReadPageAsync(ticker, cancellationToken, null).ConfigureAwait(false)).HasValue;
        }
        if (unknown)
        {
            unknown = !await ArchiveExistsAsync(ticker, cancellationToken).ConfigureAwait(false);
        }
        if (unknown)
        {
            throw new InvalidDataException(Resources.Messages.kV() + ticker + Resources.Messages.ah());
        }

        // TryAdd tolerates the ticker having already been added by a concurrent call.
        pendingKeys.TryAdd(ticker, 0);
    }
}
