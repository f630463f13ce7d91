/*
 * Streams trendbars for one symbol and period over an inclusive millisecond time range by sending
 * a series of bounded trendbar requests through the client. Ranges wait on a stack, each popped
 * range becomes one request of at most 5000 periods, and a response flagged as having more data is
 * split at a minute boundary and requested again. Bars outside a chunk are dropped and logged,
 * conflicting duplicates throw, and each chunk's bars are yielded in timestamp order. RunAsync is
 * awaited before the first request, and later requests are spaced by a delay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;

namespace WELVORO.CTrader.Api;

public sealed partial class CTraderClient : IDisposable
{
    private sealed class TrendbarAsyncEnumerator(
        CTraderClient Client,
        long FromTime,
        long ToTime,
        long SymbolId,
        ProtoOATrendbarPeriod Period,
        CancellationToken CallerToken) : IAsyncEnumerable<ProtoOATrendbar>
    {
        public async IAsyncEnumerator<ProtoOATrendbar> GetAsyncEnumerator(CancellationToken enumeratorToken = default)
        {
            // A linked source is built only when both tokens are non-default and different, so
            // either token can cancel; the using disposes it when enumeration ends.
            using var linkedSource = !CallerToken.Equals(default(CancellationToken))
                && !enumeratorToken.Equals(CallerToken)
                && !enumeratorToken.Equals(default(CancellationToken))
                    ? CancellationTokenSource.CreateLinkedTokenSource(CallerToken, enumeratorToken)
                    : null;
            // Without a linked source, the caller's token wins unless it is default, in which case
            // the enumerator's token is used.
            var cancellationToken = linkedSource?.Token
                ?? (CallerToken.Equals(default(CancellationToken)) ? enumeratorToken : CallerToken);

            ValidateRange(FromTime, ToTime, "trendbar range");
            await Client.RunAsync(cancellationToken);

            var periodMilliseconds = GetPeriodMilliseconds(Period);
            // Each request spans at most 5000 periods; checked makes an overflowing span throw
            // instead of wrapping.
            var chunkSpan = checked(5000L * periodMilliseconds);
            var chunkCount = 0;
            // A stack rather than a queue keeps output chronological, because every push puts the
            // earlier range on top.
            var pendingRanges = new Stack<(long From, long To)>();
            pendingRanges.Push((FromTime, ToTime));

            while (pendingRanges.TryPop(out var range))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var chunkEnd2 = range.From;
                // Both ends are inclusive, hence the minus one; the remainder is pushed first so
                // any split halves of this chunk are popped before it.
                var chunkEnd = Math.Min(checked(chunkEnd2 + chunkSpan - 1L), range.To);
                if (chunkEnd < range.To)
                    pendingRanges.Push((chunkEnd + 1L, range.To));

                var barsByTime = new Dictionary<long, ProtoOATrendbar>();
                // Every request after the first waits 200 ms.
                if (chunkCount > 0)
                    // avoid the ProtoOA throttling when there are multiple requests
                    await Task.Delay(200, cancellationToken);
                chunkCount++;

                var request = new ProtoOAGetTrendbarsReq
                {
                    CtidTraderAccountId = Client.configuration.AccountId,
                    SymbolId = SymbolId,
                    Period = Period,
                    FromTimestamp = chunkEnd2,
                    ToTimestamp = chunkEnd
                };

                var response = await Client.SendAsync<ProtoOAGetTrendbarsRes>(
                    request, ProtoOAPayloadType.ProtoOaGetTrendbarsReq, cancellationToken, 15, 3);

                if (ReadHasMoreFlag(response.ToByteString()))
                {
                    // firstMinute rounds the start up and lastMinute rounds the end down, so the
                    // split point always falls on a whole minute inside the chunk.
                    var firstMinute = (chunkEnd2 + 59999L) / 60000L;
                    var lastMinute = chunkEnd / 60000L;
                    if (response.Trendbar.Count == 0)
                        throw new InvalidDataException(
                            "Trendbar fetch reached the response size limit and the range cannot be split further.");
                    if (firstMinute >= lastMinute)
                        throw new InvalidDataException(
                            "Trendbar fetch reached the response size limit and the range cannot be split further.");

                    // Example: from 0 to 599999 gives minutes 0 and 9, so splitTime is (0 + 4 + 1)
                    // * 60000 = 300000 and the halves are 0–299999 and 300000–599999.
                    var splitTime = checked((firstMinute + (lastMinute - firstMinute) / 2L + 1L) * 60000L);
                    pendingRanges.Push((splitTime, chunkEnd));
                    // The lower half is pushed last so it is requested next.
                    pendingRanges.Push((chunkEnd2, splitTime - 1L));
                    continue;
                }

                Client.logger?.LogDebug(
                    "Request {RequestNumber} returned {Count} trendbars for {From:O} to {To:O}",
                    chunkCount,
                    response.Trendbar.Count,
                    DateTimeOffset.FromUnixTimeMilliseconds(chunkEnd2).UtcDateTime,
                    DateTimeOffset.FromUnixTimeMilliseconds(chunkEnd).UtcDateTime);

                // alignedStart is the chunk start rounded down to a whole minute.
                var alignedStart = chunkEnd2 - chunkEnd2 % 60000L;
                var skippedCount = 0;
                var outlierCount = 0;
                var earliestOutlier = long.MaxValue;
                var latestOutlier = long.MinValue;

                foreach (var trendbar in response.Trendbar)
                {
                    var time = checked((long)trendbar.UtcTimestampInMinutes * 60000L);
                    // A bar opening at that rounded minute but before the chunk start lies in the
                    // preceding range, so it is counted and skipped rather than treated as an
                    // outlier.
                    if (time < chunkEnd2 && time == alignedStart)
                    {
                        skippedCount++;
                        continue;
                    }

                    // Any other bar outside the inclusive chunk bounds is discarded, tracking the
                    // earliest and latest for the warning.
                    if (time < chunkEnd2 || time > chunkEnd)
                    {
                        outlierCount++;
                        earliestOutlier = Math.Min(earliestOutlier, time);
                        latestOutlier = Math.Max(latestOutlier, time);
                        continue;
                    }

                    // Equal bars at the same timestamp collapse into one entry; differing ones
                    // abort the enumeration. The check covers only the current chunk.
                    if (barsByTime.TryGetValue(time, out var existing) && !existing.Equals(trendbar))
                        throw new InvalidDataException(
                            $"Trendbar fetch returned two different trendbars for timestamp {time}.");

                    barsByTime[time] = trendbar;
                }

                if (skippedCount > 0)
                    Client.logger?.LogDebug(
                        "Skipped {Count} trendbars opening at {AlignedStart} before the range {From} to {To} for symbol {SymbolId}, period {Period}",
                        skippedCount,
                        alignedStart,
                        chunkEnd2,
                        chunkEnd,
                        SymbolId,
                        Period);

                if (outlierCount > 0)
                    Client.logger?.LogWarning(
                        "Discarded {Count} trendbars outside the range {From} to {To} (earliest {Earliest}, latest {Latest}) for symbol {SymbolId}, period {Period}",
                        outlierCount,
                        chunkEnd2,
                        chunkEnd,
                        earliestOutlier,
                        latestOutlier,
                        SymbolId,
                        Period);

                // Ordering by key yields this chunk's bars ascending before the next range is
                // popped.
                foreach (var trendbar in from x in barsByTime orderby x.Key select x.Value)
                    yield return trendbar;
            }
        }
    }
}
