/*
 * Builds the historical execution quote source that a backtest request asks for, and checks that
 * the cached quotes it will need are present. The request's provider and cache settings select a
 * Massive source, an Alpaca cache source or a manifest source. Every configured path first goes
 * through ResolvePathInFolders, which accepts it only relative to an allowed folder. When
 * downloads are off, ValidateHistoricalQuotesAsync works out the session windows the backtest
 * covers and asks the Massive service to verify cached coverage for each symbol.
 */
using System.Globalization;
using System.Text.Json;
using WELVORO.Alpaca;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Data.Loading;
using WELVORO.Massive;
using Messages = Localization.Messages;

namespace App.Conversion;

internal static class QuoteSourceFactory
{
    /// <summary>
    /// Returns null when the request has no quote settings. Otherwise a matching provider selects
    /// Massive, a non-blank CacheDirectory selects Alpaca, and anything else falls through to the
    /// manifest. Throws when the chosen branch's data service was not supplied.
    /// </summary>
    internal static IHistoricalExecutionQuoteSource? CreateQuoteSource(
        BacktestRequest request,
        string dataFolder,
        AlpacaDataService? alpacaDataService = null,
        MassiveDataService? massiveDataService = null)
    {
        BacktestHistoricalQuoteExecutionRequest? quoteRequest = request.HistoricalQuoteExecution;
        if (quoteRequest is null)
            return null;

        if (quoteRequest.Provider == Messages.Fm())
        {
            // The Massive branch rejects manifest and fallback cache settings because only the
            // other branches read them.
            if (!string.IsNullOrWhiteSpace(quoteRequest.CacheManifestPath) ||
                !string.IsNullOrWhiteSpace(quoteRequest.FallbackCacheDirectory))
                throw new InvalidDataException(Messages.FN());

            string? massiveCacheDirectory = string.IsNullOrWhiteSpace(quoteRequest.CacheDirectory)
                ? null
                : ResolvePathInFolders(quoteRequest.CacheDirectory, dataFolder);
            return new MassiveHistoricalExecutionQuoteSource(
                massiveDataService ?? throw new InvalidOperationException(Messages.Fn()),
                massiveCacheDirectory,
                quoteRequest.DownloadMissingQuotes);
        }

        // Every other provider reaches this branch, so a cache directory takes precedence over any
        // manifest path.
        if (!string.IsNullOrWhiteSpace(quoteRequest.CacheDirectory))
        {
            string cacheDirectory = ResolvePathInFolders(quoteRequest.CacheDirectory, dataFolder);
            string? fallbackCacheDirectory = string.IsNullOrWhiteSpace(quoteRequest.FallbackCacheDirectory)
                ? null
                : ResolvePathInFolders(quoteRequest.FallbackCacheDirectory, dataFolder);
            return new AlpacaHistoricalExecutionQuoteSource(
                alpacaDataService ?? throw new InvalidOperationException(Messages.FO()),
                cacheDirectory,
                quoteRequest.DownloadMissingQuotes,
                fallbackCacheDirectory);
        }

        string manifestPath = ResolvePathInFolders(quoteRequest.CacheManifestPath, dataFolder);
        using JsonDocument manifest = JsonDocument.Parse(File.ReadAllBytes(manifestPath));
        JsonElement root = manifest.RootElement;
        // The manifest version is read as an integer and compared as invariant text, so a
        // requested "3" matches 3 but "03" does not. A missing or mistyped property makes the JSON
        // API throw rather than count as a mismatch.
        if (root.GetProperty(Messages.Fo()).GetInt32().ToString(CultureInfo.InvariantCulture) != quoteRequest.CacheVersion ||
            root.GetProperty(Messages.FP()).GetString() != quoteRequest.Provider ||
            root.GetProperty(Messages.Fp()).GetString() != quoteRequest.Feed ||
            root.GetProperty(Messages.FQ()).GetString() != quoteRequest.SymbolMapping)
            throw new InvalidDataException(Messages.Fq());

        return new ManifestHistoricalExecutionQuoteSource(manifestPath);
    }

    /// <summary>
    /// Resolves the path against the current directory. The allowed folders are the data folder
    /// first, then the environment variable's entries, split on the platform path separator with
    /// blanks dropped. Returns the full path for the first folder that accepts it and throws if
    /// none does.
    /// </summary>
    internal static string ResolvePathInFolders(string path, string dataFolder)
    {
        string fullPath = Path.GetFullPath(path);
        IEnumerable<string> allowedFolders = new[] { dataFolder }.Concat(
            (Environment.GetEnvironmentVariable(Messages.FR()) ?? Messages.Bh())
                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        foreach (string folder in allowedFolders)
        {
            // For folder /data and path /data/a/b.csv this gives a/b.csv, which is accepted. A
            // path that cannot be made relative, such as one on another Windows drive, stays
            // rooted and is rejected.
            string relativePath = Path.GetRelativePath(Path.GetFullPath(folder), fullPath);
            if (!Path.IsPathRooted(relativePath) &&
                relativePath != Messages.cx() &&
                !relativePath.StartsWith(Messages.cx() + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                return fullPath;
        }

        throw new InvalidDataException(Messages.Fr());
    }

    internal static async Task ValidateHistoricalQuotesAsync(
        BacktestRequest request,
        MassiveDataService massiveDataService,
        CancellationToken cancellationToken)
    {
        // The caller must ensure quote settings exist. When missing quotes may be downloaded, no
        // coverage check is made.
        BacktestHistoricalQuoteExecutionRequest quoteRequest = request.HistoricalQuoteExecution!;
        if (quoteRequest.DownloadMissingQuotes)
            return;

        bool modeMatches = quoteRequest.Mode == Messages.Ft();
        // Keeps sessions that overlap the request range, ordered by open time, each clipped to
        // StartDate and EndDate.
        IReadOnlyList<(DateTime Start, DateTime End)> requiredSessionWindows = quoteRequest.SessionCalendar.Sessions
            .Where(session =>
                session.CloseUtc >= request.StartDate &&
                session.OpenUtc <= request.EndDate &&
                (!modeMatches || session.IsRegularSession))
            .OrderBy(session => session.OpenUtc)
            .Select(session =>
            {
                DateTime start = session.OpenUtc > request.StartDate ? session.OpenUtc : request.StartDate;
                // When the backtest starts mid-session, the window is moved back by the maximum
                // quote age, floored to the minute but not before the open. A start of 14:30:20
                // with 90 seconds gives 14:28:50, then 14:28:00; with a 14:29 open it becomes
                // 14:29.
                if (modeMatches && start > session.OpenUtc)
                {
                    DateTime lookbackStart = start.AddTicks(
                        -(long)decimal.Ceiling(quoteRequest.MaxQuoteAgeSeconds * TimeSpan.TicksPerSecond));
                    lookbackStart = lookbackStart.AddTicks(-(lookbackStart.Ticks % TimeSpan.TicksPerMinute));
                    start = lookbackStart > session.OpenUtc ? lookbackStart : session.OpenUtc;
                }

                DateTime end = session.CloseUtc < request.EndDate ? session.CloseUtc : request.EndDate;
                return (Start: start, End: end);
            })
            .ToArray();
        // Checks each distinct non-blank symbol once, in turn. Ordinal comparison counts case
        // variants as separate symbols.
        foreach (string symbol in IndexUniverseStore.Load(request).Instruments
                     .Where(instrument => !string.IsNullOrWhiteSpace(instrument.Symbol))
                     .Select(instrument => instrument.Symbol)
                     .Distinct(StringComparer.Ordinal))
        {
            await massiveDataService.VerifyCachedQuoteCoverageAsync(
                symbol,
                requiredSessionWindows,
                modeMatches,
                cancellationToken).ConfigureAwait(false);
        }
    }
}
