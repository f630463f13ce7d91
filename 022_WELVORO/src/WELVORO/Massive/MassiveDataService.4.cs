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
        using var http = CreateHttpClient();
        const string baseUrl = "https://api.massive.com";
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
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + apiKey);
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

    private async Task<MassiveDownloadResult> ContinueDownloadAsync (IReadOnlyList<string> ca, MassiveDownloadResult cb, CancellationToken cc) {
        var upsert = await UpsertSymbolsAsync(ca, null, cc);
        cb.RowsInserted += upsert;
        // Every requested ticker is reported Completed, whatever count the upsert returned.
        cb.Targets.AddRange(ca.Select(c => new MassiveDownloadTargetResult(c, MassiveDownloadStatus.Completed, default, default, "Symbol reference data upserted.", MassiveDownloadSource.Massive)));
        return cb;
    }

    private async Task<long> DownloadTicksAsync (Symbol ca, MassiveDownloadRequest cb, Action<DownloadProgress2> onTickDayProgress, CancellationToken cc) {
        var totalRows=0L; var startUtc=NormalizeDownloadDateUtc(cb.FromDate); var requestedEndExclusive=NormalizeDownloadDateUtc(cb.ToDate);
        // The end is exclusive and must be strictly after the start.
        if(requestedEndExclusive<=startUtc) throw new ArgumentOutOfRangeException(nameof(cb));
        var migration=PrepareMigration(ca);
        // Unless resuming and existing coverage already spans the range, the range is widened to
        // storage-period boundaries.
        if(!cb.ResumeIfPossible||!MarketDataCoverage.Covers(await dataWriter.GetTickCoverageAsync(ca.Ticker,ca.AssetClass,cc),await dataWriter.CountTradeTicksAsync(ca.Ticker,ca.AssetClass,cc),startUtc,requestedEndExclusive)) { var aligned=MarketDataCoverage.AlignToStoragePeriod(startUtc,requestedEndExclusive); startUtc=aligned.Item1; requestedEndExclusive=aligned.Item2; }
        // Truncates now down to a multiple of DayTicks to get the start of the current storage
        // period. Anything at or after it is still open.
        var now=DateTime.UtcNow; var currentStorageStartUtc=new DateTime(now.Ticks/MarketDataCoverage.DayTicks*MarketDataCoverage.DayTicks,DateTimeKind.Utc); var safeEndUtc=currentStorageStartUtc.AddTicks(-1);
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

    private async Task<long> DownloadPeriodAsync (Symbol ca, DateTime cb, DateTime cc, ArchiveSession2 migration, CancellationToken cd) {
        // Unlike the tick loop, the end date is inclusive here, and open days are skipped with
        // continue rather than ending the loop.
        for(var part=cb.Date;part<=cc.Date;part=part.AddDays(1)) {
            var dayEnd=part.AddDays(1); if(dayEnd>cc) dayEnd=cc;
            var now=DateTime.UtcNow;
            var currentStorageStartUtc=new DateTime(now.Ticks/MarketDataCoverage.DayTicks*MarketDataCoverage.DayTicks,DateTimeKind.Utc);
            var safeEndUtc=currentStorageStartUtc.AddTicks(-1);
            if(part>safeEndUtc) continue;
            if(dayEnd>currentStorageStartUtc) continue;
            await GetTradeTicksAsync3(ca.Ticker,part,dayEnd,cd); await FinalizeMigrationAsync(ca,migration,cd);
        }
        // A missing count from either source counts as zero.
        return (await dataWriter.GetTodayTickTileCountAsync(ca.Ticker,ca.AssetClass,cd) ?? 0L)+(await dataWriter.CountTodayArchiveTicksAsync(ca.Ticker,ca.AssetClass,cd) ?? 0L);
    }

    private ArchiveSession2 PrepareMigration (Symbol ca) { 
        var day=dataWriter.OpenSymbolCache(ca); return day==null?null:new ArchiveSession2(day);
    }

    private Task SaveTradeTicksAsync (Symbol ca, ArchiveSession2 migration, IReadOnlyList<MassiveMarketData.MassiveTradeTick> cb, CancellationToken cc) {
        if(migration is not null) return migration.Archive.WriteAsync(cb,cc);
        return dataWriter.AppendTradeTicksAsync(ca.Ticker,ca.AssetClass,cb,cc);
    }

    private async Task FinalizeMigrationAsync (Symbol ca, ArchiveSession2 cb, CancellationToken cc) {
        if(cb is null) return;
        // Ingest is skipped only when nothing was imported and the session reports finished.
        await cb.Archive.CompleteAsync(cc); if(cb.Write.ImportedUtc.Count==0&&cb.Finished) return;
        await dataWriter.IngestMassiveArchiveTileAsync(ca.Ticker,ca.AssetClass,new DateOnly(cb.Write.Day.Year,cb.Write.Day.Month,cb.Write.Day.Day),cb.Write.Day.Directory,cc);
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
                            cb,
                            DateTimeOffset.FromUnixTimeMilliseconds(ReadLong(item, "t", ca)).UtcDateTime,
                            ReadPositiveDecimal(item, "o", ca),
                            ReadPositiveDecimal(item, "h", ca),
                            ReadPositiveDecimal(item, "l", ca),
                            ReadPositiveDecimal(item, "c", ca),
                            ReadNonNegativeDecimal(item, "v", ca)));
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

    private async Task<List<MassiveMarketData.MassiveAggregateBar>> GetAggregateBarsDetailedAsync (string ca, string cb, DateTime cc, DateTime cd, CancellationToken ce, int cf = 1, bool cg = true, bool ch = false, MassiveDataService.CoverageRecorder refresh = null, int? ci = null) {
        if (string.IsNullOrWhiteSpace(cb))
            throw new InvalidDataException("Massive aggregate timespan missing for " + ca + ".");
        var values = new List<MassiveMarketData.MassiveAggregateBar>();
        for (var attempt = 1; ; attempt++) {
            var rootPath = BuildAggregatesPath(ca, cf, cb, cc, cd);
            ApplyQueryPatchPaths(rootPath.Item1, refresh);
            ApplyQueryPatches(rootPath.Item2, refresh);
            // The detailed variant follows next_url across pages. Later pages are read by path
            // alone, without the original query dictionary.
            ApplyOriginalSequenceOption(rootPath.Item2, cg);
            ApplyCursorFocusModeOption(rootPath.Item2, ch);
            ApplyCursorLimitOption(rootPath.Item2, ci);
            try {
                var results = await ReadPageAsync(rootPath.Item1, ce, rootPath.Item2).ConfigureAwait(false);
                values.Clear();
                for (var page = results; page != null; ) {
                    var newFirstRepeated = false;
                    if (page.Value.Root.TryGetProperty("results", out var rows))
                    {
                        foreach (var item in rows.EnumerateArray())
                        {
                            var bar = new MassiveMarketData.MassiveAggregateBar(
                                ca,
                                cb,
                                DateTimeOffset.FromUnixTimeMilliseconds(ReadLong(item, "t", ca)).UtcDateTime,
                                ReadPositiveDecimal(item, "o", ca),
                                ReadPositiveDecimal(item, "h", ca),
                                ReadPositiveDecimal(item, "l", ca),
                                ReadPositiveDecimal(item, "c", ca),
                                ReadNonNegativeDecimal(item, "v", ca));
                            // Keeps bars strictly increasing by time. Earlier bars are dropped. A
                            // bar with the same time as the last kept bar and before the end may
                            // replace it.
                            if (values.Count > 0 && values[values.Count - 1].TradeDateUtc >= bar.TradeDateUtc) {
                                if (bar.TradeDateUtc < cd && bar.TradeDateUtc == values[values.Count - 1].TradeDateUtc) {
                                    if (TryReplaceRepeatedAggregate(values, bar)) newFirstRepeated = true;
                                }
                                continue;
                            }
                            values.Add(bar);
                        }
                    }
                    // After a page that replaced a repeated bar, waits 3 seconds before fetching
                    // the next page.
                    if (newFirstRepeated) await Task.Delay(TimeSpan.FromSeconds(3), ce).ConfigureAwait(false);
                    var next = GetOptionalString(page.Value.Root, "next_url");
                    // Stops when there is no next link or the link points back at the current
                    // page, so the loop cannot spin on one page.
                    if (next == null || next == page.Value.Path || IsCurrentPage(page.Value.Path, rootPath.Item2))
                        break;
                    // Stops once the last bar reaches the requested end.
                    if (values.Count > 0 && values[values.Count - 1].TradeDateUtc >= cd)
                        break;
                    // A next link on the same host is read as a local path. A link to any other
                    // host is resolved first.
                    if (Uri.TryCreate(next, UriKind.Absolute, out var absoluteNextUri) &&
                        string.Equals(absoluteNextUri.Host, new Uri(BaseUrl).Host, StringComparison.OrdinalIgnoreCase)) {
                        var local = absoluteNextUri.AbsolutePath + absoluteNextUri.Query;
                        if (string.Equals(local, page.Value.Path, StringComparison.Ordinal))
                            break;
                        page = await ReadPageAsync(local, ce).ConfigureAwait(false);
                        continue;
                    }
                    var nextUri = await ResolveNextPageUriAsync(next, ce).ConfigureAwait(false);
                    page = await ReadPageAsync(nextUri.LocalPathAndQuery, ce).ConfigureAwait(false);
                }
                return values;
            }
            catch (InvalidDataException) {
                throw;
            }
            catch (Exception ex) when (attempt < 5 && IsRetryableMassiveDownloadFailure(ex, ce) && IsRetryableRouteFamily(rootPath.Item1)) {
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

    private async Task<List<MassiveMarketData.MassiveAggregateBar>> GetAggregateBarsRefreshAsync (string ca, string cb, DateTime cc, DateTime cd, CancellationToken ce, MassiveDataService.CoverageRecorder refresh) { 
        return await GetAggregateBarsDetailedAsync(ca,cb,cc,cd,ce,1,true,false,refresh,default);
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

    private async Task<List<MassiveMarketData.MassiveTradeTick>> FetchTradeTicksAsync (string ca, DateTime cb, DateTime cc, CancellationToken cd) {
        var values=await GetTradeTicksDetailedAsync(ca,cb,cc,cd).ConfigureAwait(false);
        if(values.Count==0) return values;
        // Order is timestamp, then tape (ordinal), then sequence only when both ticks have one,
        // then received timestamp with a missing value as 0. List.Sort is unstable, so ticks equal
        // on all keys may come out in any order.
        values.Sort((x,y)=>{ var cmp=x.Timestamp.CompareTo(y.Timestamp); if(cmp!=0) return cmp; cmp=string.Compare(x.TapeId,y.TapeId,StringComparison.Ordinal); if(cmp!=0) return cmp; if(x.SequenceNumber.HasValue&&y.SequenceNumber.HasValue) cmp=x.SequenceNumber.Value.CompareTo(y.SequenceNumber.Value); return cmp!=0?cmp:x.ReceivedTimestamp.GetValueOrDefault().CompareTo(y.ReceivedTimestamp.GetValueOrDefault()); });
        return values; }
}
