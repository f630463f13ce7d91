/*
 * Fetches market data over HTTP and stores trade ticks for a symbol one UTC day at a time.
 * ReadPageAsync builds each authenticated GET and parses the JSON body. FetchJsonAsync walks a
 * route's candidate paths over it, and GetAggregateBarsAsync wraps it in a bounded retry loop that
 * turns results into bars. DownloadTicksAsync opens an optional migration session and walks the
 * requested range day by day, writing each day's rows through SaveTradeTicksAsync and finalizing
 * the session after each day. ResolveDownloadWindow clamps a tick window to the past, and
 * ParseTradeTick validates one trade element against its day shard.
 */
using System.Runtime.CompilerServices;
using System.Net;
using System.Text.Json;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using MassiveMarketData = WELVORO.Massive.Models;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    private async Task<(string Path, JsonElement Root)?> ReadPageAsync (string path, CancellationToken cancellationToken, IReadOnlyDictionary<string, string> query=null) {
        using var http = global::Archive.HttpClientFactory.CreateHttpClient(HttpHandler);
        var baseUrl = configuration.BaseUrl.TrimEnd('/');
        var uri = new Uri(baseUrl + path, UriKind.Absolute);
        var builder = new UriBuilder(uri);
        if (query != null && query.Count > 0) {
            var first = string.IsNullOrEmpty(builder.Query);
            foreach (var kv in query) {
                // An apiKey entry is dropped in any letter case, since the key is sent only in the
                // Authorization header below.
                if (string.Equals(kv.Key, "apiKey", StringComparison.OrdinalIgnoreCase))
                    continue;
                var piece = Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value);
                // UriBuilder.Query reads back with a leading '?', so it is trimmed before joining
                // with '&'. For pairs a=1 and b=2 the query becomes a=1&b=2.
                builder.Query = first ? piece : builder.Query.TrimStart('?') + "&" + piece;
                first = false;
            }
        }
        builder.Query = builder.Query.TrimStart('?');
        using var request = new HttpRequestMessage(HttpMethod.Get, builder.Uri);
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + MassiveApiKeyResolver.Resolve(configuration));
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so that a failed request can report the
        // service's own message.
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException("Massive request failed: " + path + ": [" + ((int)response.StatusCode) + "] " + response.StatusCode + ": " + ExtractMassiveBodyMessage(text));
        var json = JsonDocument.Parse(text);
        // The first element is the raw response text, not the path. Cloning detaches the root from
        // the JsonDocument so it stays readable after this method returns.
        return (text, json.RootElement.Clone());
    }

    /// <summary>
    /// Tries the route's candidate paths in order and returns the first parsed root. A failing path
    /// is remembered and the next one is tried; only when every path fails is the last exception
    /// rethrown. Because ReadPageAsync returns a value or throws, null comes back only when there
    /// are no paths.
    /// </summary>
    private async Task<JsonElement?> FetchJsonAsync (string route, CancellationToken cancellationToken, IReadOnlyDictionary<string, string> query) {
        var paths = GetPathsFor(route);
        Exception last=null;
        foreach (var path in paths) {
            try {
                var value = await ReadPageAsync(path,cancellationToken,query).ConfigureAwait(false);
                if (value != null) return value.Value.Root;
            } catch (Exception ex) { last = ex; }
        }
        if (last != null) throw last;
        return null;
    }

    /// <summary>
    /// Returns the number of ticks fetched across all processed days.
    /// </summary>
    private async Task<long> DownloadTicksAsync (Symbol symbol, MassiveDownloadRequest request, Action<DayDownloadProgress> onTickDayProgress, CancellationToken cancellationToken) {
        var totalRows=0L; var startUtc=NormalizeDownloadDateUtc(request.FromDate); var requestedEndExclusive=NormalizeDownloadDateUtc(request.ToDate);
        if(requestedEndExclusive<=startUtc) throw new ArgumentOutOfRangeException(nameof(request));
        var migration=PrepareMigration(symbol);
        // Without resume, or when the archive does not already cover the range, the bounds are
        // aligned to the one-day storage period. With resume on and existing coverage, the
        // original bounds are kept, so days may start mid-day.
        if(!request.ResumeIfPossible||!MarketDataCoverage.Covers(BuildArchiveFilePath(symbol,MassiveDownloadResolution.Tick),CreateCoverageIdentity(symbol,MassiveDownloadResolution.Tick),startUtc,requestedEndExclusive)) { var aligned=MarketDataCoverage.AlignToStoragePeriod(startUtc,requestedEndExclusive,TimeSpan.TicksPerDay); startUtc=aligned.Item1; requestedEndExclusive=aligned.Item2; }
        // Truncates now down to a whole day to get the start of the current storage
        // period. Anything at or after it is still open.
        var now=DateTime.UtcNow; var currentStorageStartUtc=new DateTime(now.Ticks/TimeSpan.TicksPerDay*TimeSpan.TicksPerDay,DateTimeKind.Utc); var safeEndUtc=currentStorageStartUtc.AddTicks(-1);
        // For example, a range of two and a half days gives totalDays 3.
        var totalDays=(int)Math.Ceiling((requestedEndExclusive-startUtc).TotalDays); var dayIndex=0;
        for(var day=startUtc;day<requestedEndExclusive;day=day.AddDays(1),dayIndex++)
        {
            // Days starting today or later are never fetched, and the last day is cut off at the
            // requested end.
            var dayStart=day; var dayEndExclusive=day.AddDays(1); if(dayStart>safeEndUtc) break; if(dayEndExclusive>requestedEndExclusive) dayEndExclusive=requestedEndExclusive;
            // This branch is reached only when an unaligned day crosses today's midnight. Progress
            // is still reported for that day, then the loop stops so the still-open period is not
            // stored.
            if(dayEndExclusive>currentStorageStartUtc) { onTickDayProgress?.Invoke(new DayDownloadProgress(dayIndex,totalDays,day,totalRows)); break; }
            cancellationToken.ThrowIfCancellationRequested();
            onTickDayProgress?.Invoke(new DayDownloadProgress(dayIndex,totalDays,day,totalRows));
            // Rows are counted before saving. An empty day adds zero and skips the write, but it
            // still finalizes the migration.
            var rows=await GetTradeTicksPreferringFlatFilesAsync(symbol.Ticker,dayStart,dayEndExclusive,cancellationToken); totalRows+= rows.Count;
            if(rows.Count>0)
                await SaveTradeTicksAsync(symbol,migration,rows,cancellationToken).ConfigureAwait(false);
            await FinalizeMigrationAsync(symbol,migration,cancellationToken);
        }
        return totalRows;
    }

    /// <summary>
    /// Returns null when the writer has no cache for the symbol, which sends saves straight to the
    /// writer instead of to a migration archive.
    /// </summary>
    private MigrationSession PrepareMigration (Symbol symbol) { 
        var day=dataWriter.OpenSymbolCache(symbol); return day==null?null:new MigrationSession(day);
    }

    /// <summary>
    /// With a migration session, ticks go to its archive; otherwise they are appended under the
    /// symbol's ticker and asset class.
    /// </summary>
    private Task SaveTradeTicksAsync (Symbol symbol, MigrationSession migration, IReadOnlyList<MassiveMarketData.MassiveTradeTick> ticks, CancellationToken cancellationToken) {
        if(migration is not null) return migration.Archive.WriteAsync(ticks,cancellationToken);
        return dataWriter.AppendTradeTicksAsync(symbol.Ticker,symbol.AssetClass,ticks,cancellationToken);
    }

    /// <summary>
    /// Resolves the tick window, aligns it to milliseconds and clamps its end to one tick before
    /// the current millisecond; equal from and to pass the first check. Ok is true only when the
    /// clamped window is empty, or when resume is on, there is no migration session and the archive
    /// already covers the window. Any migration session yields false.
    /// </summary>
    private (DateTime UtcStart,DateTime UtcEnd,bool Ok) ResolveDownloadWindow (Symbol symbol, MassiveDownloadRequest request, MigrationSession migration) { var from=NormalizeDownloadDateUtc(request.FromDate); var to=NormalizeDownloadDateUtc(request.ToDate); if(to<from) throw new ArgumentOutOfRangeException(nameof(request)); var resolved=GetResolvedRange(MassiveDownloadResolution.Tick,from,to); from=resolved.Item1; to=resolved.Item2; var aligned=MarketDataCoverage.AlignToStoragePeriod(from,to,TimeSpan.TicksPerMillisecond); from=aligned.Item1; to=aligned.Item2; var now=DateTime.UtcNow; var currentStorageStartUtc=new DateTime(now.Ticks/TimeSpan.TicksPerMillisecond*TimeSpan.TicksPerMillisecond,DateTimeKind.Utc); var safeEndUtc=currentStorageStartUtc.AddTicks(-1); if(to>safeEndUtc) to=safeEndUtc; if(to<from) return (from,to,true); if(!request.ResumeIfPossible) return (from,to,false); if(migration!=null) return (from,to,false); if(MarketDataCoverage.Covers(BuildArchiveFilePath(symbol,MassiveDownloadResolution.Tick),CreateCoverageIdentity(symbol,MassiveDownloadResolution.Tick),from,to)) return (from,to,true); return (from,to,false); }

    private async Task<List<MassiveMarketData.MassiveAggregateBar>> GetAggregateBarsAsync (string ticker, string timespan, DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken, int multiplier = 1, MassiveDataService.CoverageRecorder refresh = null) {
        if (string.IsNullOrWhiteSpace(timespan))
            throw new InvalidDataException("Massive aggregate timespan missing for " + ticker + ".");
        var values = new List<MassiveMarketData.MassiveAggregateBar>();
        const int maxAttempts = 5;
        // Makes at most five attempts. Retryable failures wait 1, 2, 4 and then 8 seconds (15 in
        // all) before the fifth try, whose failure propagates.
        for (var attempt = 1; ; attempt++) {
            cancellationToken.ThrowIfCancellationRequested();
            var rootPath = BuildAggregatesPath(ticker, multiplier, timespan, fromUtc, toUtc);
            // The path and query are rebuilt on each attempt and passed through the patch hooks
            // with the optional recorder.
            ApplyQueryPatchPaths(rootPath.Item1, refresh);
            ApplyQueryPatches(rootPath.Item2, refresh);
            try {
                var page = await ReadPageAsync(rootPath.Item1, cancellationToken, rootPath.Item2).ConfigureAwait(false);
                // The list is cleared after a successful read, so a retry after a partly parsed
                // page cannot leave duplicate bars.
                values.Clear();
                // A page without results yields an empty list rather than an error.
                if (page != null && page.Value.Root.TryGetProperty("results", out var rows)) {
                    foreach (var item in rows.EnumerateArray())
                        values.Add(new MassiveMarketData.MassiveAggregateBar(
                            ticker,
                            DateTimeOffset.FromUnixTimeMilliseconds(ReadLong(item, "t", ticker)).UtcDateTime,
                            ReadPositiveDecimal(item, "o", ticker),
                            ReadPositiveDecimal(item, "h", ticker),
                            ReadPositiveDecimal(item, "l", ticker),
                            ReadPositiveDecimal(item, "c", ticker),
                            ReadNonNegativeDecimal(item, "v", ticker),
                            null,
                            null));
                }
                return values;
            }
            catch (InvalidDataException) {
                // Bad field data is never retried.
                throw;
            }
            catch (Exception ex) when (attempt < maxAttempts && IsRetryableMassiveDownloadFailure(ex, cancellationToken) && IsRetryableRouteFamily(rootPath.Item1)) {
                try {
                    await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt - 1)), cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
                    // A cancellation during the wait ends the loop at once instead of trying
                    // again.
                    throw;
                }
                continue;
            }
        }
    }

    /// <summary>
    /// Builds one trade tick and returns it with its nanosecond timestamp as the second element.
    /// The timestamp is taken from the participant, then TRF, then quote time, and must be positive
    /// and lie within the shard. Price must be positive and size non-negative.
    /// </summary>
    private static (MassiveMarketData.MassiveTradeTick Tick, long Price) ParseTradeTick (JsonElement element, string ticker, long shardStartNs, long shardEndNs) {
        var participant = GetOptionalLong(element, "participant_timestamp");
        var trf = GetOptionalLong(element, "trf_timestamp");
        var quote = GetOptionalLong(element, "quote_timestamp");
        var timestamp = participant ?? trf ?? quote;
        if (timestamp == null) throw new InvalidDataException("Compressed Massive tick missing timestamp for " + ticker + ".");
        var tsNs = timestamp.Value;
        if (tsNs <= 0L) throw new InvalidDataException("Compressed Massive tick has non-positive timestamp for " + ticker + ".");
        // The tick must fall in the half-open shard [shardStartNs, shardEndNs).
        if (tsNs < shardStartNs || tsNs >= shardEndNs) throw new InvalidDataException("Compressed Massive tick timestamp outside day shard for " + ticker + ".");
        var price = ReadPositiveDecimal(element, "price", ticker);
        // Size is read from size when that property is present, otherwise from s.
        var size = ReadNonNegativeDecimal(element, element.TryGetProperty("size", out var _) ? "size" : "s", ticker);
        var conditions = GetOptionalIntList(element, "c");
        var sequence = GetOptionalInt(element, "q");
        // An administrative zero quote gets sequence 0, whatever q held.
        if (IsAdministrativeZeroQuote(element, size, conditions)) sequence = 0;
        var tape = GetOptionalString(element, "z");
        // Exchange comes from x, falling back to exchange.
        var exchange = GetOptionalLong(element, "x") ?? GetOptionalLong(element, "exchange");
        return (new MassiveMarketData.MassiveTradeTick(ticker, UnixMicrosToDateTime(tsNs, ticker, "ts"), price, size, conditions, sequence, GetOptionalInt(element, "position_quantity"), tape, exchange, participant, trf, quote, GetOptionalInt(element, "received_timestamp")), tsNs);
    }

}
