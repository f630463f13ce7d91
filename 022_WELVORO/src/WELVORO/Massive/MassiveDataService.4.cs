using System.Runtime.CompilerServices;
using System.Net;
using System.Text.Json;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using MassiveMarketData = WELVORO.Massive.Models;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    /// <summary>
    /// Only the path is passed in; any apiKey entry in the query is dropped because the key travels
    /// in the Authorization header.
    /// </summary>
    private async Task<(string Path, JsonElement Root)?> ReadPageAsync (string ca, CancellationToken cb, IReadOnlyDictionary<string, string> query=null) {
        using var http = global::Archive.HttpClientFactory.CreateHttpClient(HttpHandler);
        var baseUrl = configuration.BaseUrl.TrimEnd('/');
        var uri = new Uri(baseUrl + ca, UriKind.Absolute);
        var builder = new UriBuilder(uri);
        if (query != null && query.Count > 0) {
            var first = string.IsNullOrEmpty(builder.Query);
            foreach (var kv in query) {
                if (string.Equals(kv.Key, "apiKey", StringComparison.OrdinalIgnoreCase))
                    continue;
                var piece = Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value);
                // The UriBuilder.Query getter returns a leading '?', so it is trimmed before the
                // next piece is appended, giving "a=1&b=2".
                builder.Query = first ? piece : builder.Query.TrimStart('?') + "&" + piece;
                first = false;
            }
        }
        // Strips any remaining leading '?' from the query before the request URI is read.
        builder.Query = builder.Query.TrimStart('?');
        using var request = new HttpRequestMessage(HttpMethod.Get, builder.Uri);
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + MassiveApiKeyResolver.Resolve(configuration));
        using var response = await http.SendAsync(request, cb).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(cb).ConfigureAwait(false);
        // A non-success status throws with the numeric code, its name and the body's message, so
        // callers' retry filters see an exception rather than a null page.
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException("Massive request failed: " + ca + ": [" + ((int)response.StatusCode) + "] " + response.StatusCode + ": " + ExtractMassiveBodyMessage(text));
        var json = JsonDocument.Parse(text);
        // Clone gives an element that does not depend on the parsed document staying alive.
        return (text, json.RootElement.Clone());
    }

    /// <summary>
    /// Tries each candidate path in order and returns the first page that comes back. A failure
    /// only surfaces if no path succeeds, and then it is the last one caught. With no paths, or
    /// only null pages, the result is null.
    /// </summary>
    private async Task<JsonElement?> FetchJsonAsync (string ca, CancellationToken cb, IReadOnlyDictionary<string, string> query) {
        var paths = GetPathsFor(ca);
        Exception last=null;
        foreach (var path in paths) {
            try {
                var value = await ReadPageAsync(path,cb,query).ConfigureAwait(false);
                if (value != null) return value.Value.Root;
            } catch (Exception ex) { last = ex; }
        }
        if (last != null) throw last;
        return null;
    }

    private async Task<long> DownloadTicksAsync (Symbol ca, MassiveDownloadRequest cb, Action<DownloadProgress2> onTickDayProgress, CancellationToken cc) {
        var totalRows=0L; var startUtc=NormalizeDownloadDateUtc(cb.FromDate); var requestedEndExclusive=NormalizeDownloadDateUtc(cb.ToDate);
        // The end is exclusive and must be strictly after the start.
        if(requestedEndExclusive<=startUtc) throw new ArgumentOutOfRangeException(nameof(cb));
        var migration=PrepareMigration(ca);
        // Unless resuming and existing coverage already spans the range, the range is widened to
        // storage-period boundaries.
        if(!cb.ResumeIfPossible||!MarketDataCoverage.Covers(BuildArchiveFilePath(ca,MassiveDownloadResolution.Tick),CreateCoverageIdentity(ca,MassiveDownloadResolution.Tick),startUtc,requestedEndExclusive)) { var aligned=MarketDataCoverage.AlignToStoragePeriod(startUtc,requestedEndExclusive,TimeSpan.TicksPerDay); startUtc=aligned.Item1; requestedEndExclusive=aligned.Item2; }
        // Truncates now down to a whole day to get the start of the current storage
        // period. Anything at or after it is still open.
        var now=DateTime.UtcNow; var currentStorageStartUtc=new DateTime(now.Ticks/TimeSpan.TicksPerDay*TimeSpan.TicksPerDay,DateTimeKind.Utc); var safeEndUtc=currentStorageStartUtc.AddTicks(-1);
        // Rounds up so a partial trailing day still counts: 2.5 days gives 3.
        var totalDays=(int)Math.Ceiling((requestedEndExclusive-startUtc).TotalDays); var dayIndex=0;
        for(var day=startUtc;day<requestedEndExclusive;day=day.AddDays(1),dayIndex++)
        {
            // The last day is clipped to the requested exclusive end.
            var dayStart=day; var dayEndExclusive=day.AddDays(1); if(dayStart>safeEndUtc) break; if(dayEndExclusive>requestedEndExclusive) dayEndExclusive=requestedEndExclusive;
            // A day reaching into the open period is not downloaded. Progress is reported once and
            // the loop stops, so only closed days are stored.
            if(dayEndExclusive>currentStorageStartUtc) { onTickDayProgress?.Invoke(new DownloadProgress2(dayIndex,totalDays,day,totalRows)); break; }
            cc.ThrowIfCancellationRequested();
            onTickDayProgress?.Invoke(new DownloadProgress2(dayIndex,totalDays,day,totalRows));
            var rows=await GetTradeTicksAsync3(ca.Ticker,dayStart,dayEndExclusive,cc); totalRows+= rows.Count;
            if(rows.Count>0)
                await SaveTradeTicksAsync(ca,migration,rows,cc).ConfigureAwait(false);
            // Runs after every closed day, including days with no rows, so each day's archive
            // session is completed.
            await FinalizeMigrationAsync(ca,migration,cc);
        }
        return totalRows;
    }

    private ArchiveSession2 PrepareMigration (Symbol ca) { 
        var day=dataWriter.OpenSymbolCache(ca); return day==null?null:new ArchiveSession2(day);
    }

    private Task SaveTradeTicksAsync (Symbol ca, ArchiveSession2 migration, IReadOnlyList<MassiveMarketData.MassiveTradeTick> cb, CancellationToken cc) {
        if(migration is not null) return migration.Archive.WriteAsync(cb,cc);
        return dataWriter.AppendTradeTicksAsync(ca.Ticker,ca.AssetClass,cb,cc);
    }

    /// <summary>
    /// Ok true means there is nothing to download: either the window is empty after clamping to
    /// just before now (truncated to milliseconds), or resuming is allowed, no archive session is
    /// open, and the archive already covers it. Without resume, or with a session open, the window
    /// is always downloaded.
    /// </summary>
    private (DateTime UtcStart,DateTime UtcEnd,bool Ok) ResolveDownloadWindow (Symbol ca, MassiveDownloadRequest cb, ArchiveSession2 migration) { var from=NormalizeDownloadDateUtc(cb.FromDate); var to=NormalizeDownloadDateUtc(cb.ToDate); if(to<from) throw new ArgumentOutOfRangeException(nameof(cb)); var resolved=GetResolvedRange(MassiveDownloadResolution.Tick,from,to); from=resolved.Item1; to=resolved.Item2; var aligned=MarketDataCoverage.AlignToStoragePeriod(from,to,TimeSpan.TicksPerMillisecond); from=aligned.Item1; to=aligned.Item2; var now=DateTime.UtcNow; var currentStorageStartUtc=new DateTime(now.Ticks/TimeSpan.TicksPerMillisecond*TimeSpan.TicksPerMillisecond,DateTimeKind.Utc); var safeEndUtc=currentStorageStartUtc.AddTicks(-1); if(to>safeEndUtc) to=safeEndUtc; if(to<from) return (from,to,true); if(!cb.ResumeIfPossible) return (from,to,false); if(migration!=null) return (from,to,false); if(MarketDataCoverage.Covers(BuildArchiveFilePath(ca,MassiveDownloadResolution.Tick),CreateCoverageIdentity(ca,MassiveDownloadResolution.Tick),from,to)) return (from,to,true); return (from,to,false); }

    private async Task<List<MassiveMarketData.MassiveAggregateBar>> GetAggregateBarsAsync (string ca, string cb, DateTime cc, DateTime cd, CancellationToken ce, int cf = 1, MassiveDataService.CoverageRecorder refresh = null) {
        if (string.IsNullOrWhiteSpace(cb))
            throw new InvalidDataException("Massive aggregate timespan missing for " + ca + ".");
        var values = new List<MassiveMarketData.MassiveAggregateBar>();
        const int maxAttempts = 5;
        for (var attempt = 1; ; attempt++) {
            ce.ThrowIfCancellationRequested();
            var rootPath = BuildAggregatesPath(ca, cf, cb, cc, cd);
            ApplyQueryPatchPaths(rootPath.Item1, refresh);
            ApplyQueryPatches(rootPath.Item2, refresh);
            try {
                var page = await ReadPageAsync(rootPath.Item1, ce, rootPath.Item2).ConfigureAwait(false);
                // Cleared on each attempt so a retry never duplicates bars from an earlier one.
                values.Clear();
                if (page != null && page.Value.Root.TryGetProperty("results", out var rows)) {
                    foreach (var item in rows.EnumerateArray())
                        values.Add(new MassiveMarketData.MassiveAggregateBar(
                            ca,
                            DateTimeOffset.FromUnixTimeMilliseconds(ReadLong(item, "t", ca)).UtcDateTime,
                            ReadPositiveDecimal(item, "o", ca),
                            ReadPositiveDecimal(item, "h", ca),
                            ReadPositiveDecimal(item, "l", ca),
                            ReadPositiveDecimal(item, "c", ca),
                            ReadNonNegativeDecimal(item, "v", ca),
                            null,
                            null));
                }
                return values;
            }
            catch (InvalidDataException) {
                throw;
            }
            catch (Exception ex) when (attempt < maxAttempts && IsRetryableMassiveDownloadFailure(ex, ce) && IsRetryableRouteFamily(rootPath.Item1)) {
                try {
                    await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt - 1)), ce).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ce.IsCancellationRequested) {
                    throw;
                }
                continue;
            }
        }
    }

    private static (MassiveMarketData.MassiveTradeTick Tick, long Price) ParseTradeTick (JsonElement ca, string cb, long cc, long cd) {
        var participant = GetOptionalLong(ca, "participant_timestamp");
        var trf = GetOptionalLong(ca, "trf_timestamp");
        var quote = GetOptionalLong(ca, "quote_timestamp");
        // Timestamp preference is participant, then TRF, then quote.
        var t = participant ?? trf ?? quote;
        if (t == null) throw new InvalidDataException("Compressed Massive tick missing timestamp for " + cb + ".");
        var tsNs = t.Value;
        if (tsNs <= 0L) throw new InvalidDataException("Compressed Massive tick has non-positive timestamp for " + cb + ".");
        // The tick must fall in the half-open shard [cc, cd).
        if (tsNs < cc || tsNs >= cd) throw new InvalidDataException("Compressed Massive tick timestamp outside day shard for " + cb + ".");
        var price = ReadPositiveDecimal(ca, "price", cb);
        // Size is read from "size" when present, otherwise from "s".
        var size = ReadNonNegativeDecimal(ca, ca.TryGetProperty("size", out var _) ? "size" : "s", cb);
        var conditions = GetOptionalIntList(ca, "c");
        var sequence = GetOptionalInt(ca, "q");
        // Administrative zero quotes get sequence 0.
        if (IsAdministrativeZeroQuote(ca, size, conditions)) sequence = 0;
        var tape = GetOptionalString(ca, "z");
        var exchange = GetOptionalLong(ca, "x") ?? GetOptionalLong(ca, "exchange");
        return (new MassiveMarketData.MassiveTradeTick(cb, UnixMicrosToDateTime(tsNs, cb, "ts"), price, size, conditions, sequence, GetOptionalInt(ca, "position_quantity"), tape, exchange, participant, trf, quote, GetOptionalInt(ca, "received_timestamp")), tsNs);
    }

}
