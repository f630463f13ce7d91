/*
 * Fetches keyed protobuf messages over an inclusive key range through a caller-supplied batch
 * fetcher, splitting any range whose reply reports more data until every sub-range answers in
 * full. Pending ranges sit on a stack, and replies are merged into a dictionary keyed by
 * keySelector, so each key appears once in the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;

namespace App.Trading {
    /// <summary>
    /// Paging for cTrader Open API trendbar requests.
    /// A range whose response still reports more data is split in halves and requested again.
    /// Messages are collected by key; a repeated key must carry identical content.
    /// When a maximum count is given, the newer half of each split is requested first.
    /// </summary>
    internal static class AsyncRangeSearch {
        public static async Task<IReadOnlyCollection<T0>> SearchAsync<T0>(
            Func < long, long, CancellationToken, Task<(IReadOnlyList<T0> Messages, bool HasMore)>>
                fetchBatch,
            Func<T0, long> keySelector,
            int? maxCount,
            long minKey,
            long maxKey,
            string sourceName,
            CancellationToken token = default) where T0 : IMessage {
            var pending = new Stack<(long, long)>(); pending.Push((minKey, maxKey));
            var bars = new Dictionary<long, T0>();
            // The limit is checked only before each pop, so one batch can push the result past
            // maxCount.
            while ((!maxCount.HasValue || bars.Count < maxCount.Value) && pending.TryPop(out var range)) {
                token.ThrowIfCancellationRequested(); var batch = await fetchBatch(
                    range.Item1,
                    range.Item2, token).ConfigureAwait(false);
                if (batch.HasMore) {
                    // An empty reply that still claims more data would be split forever without
                    // progress, so it is rejected.
                    if (batch.Messages.Count == 0) {
                        throw new InvalidDataException(
                            $"cTrader kz nay trendbar request {sourceName} " +
                            "returned more=true " +
                            "but no messages");
                    }
                    // A one-key range cannot be halved, so more=true here is treated as bad data.
                    if (range.Item1 == range.Item2) { throw new InvalidDataException($"cTrader jz nay single-period trendbar request still returned more=true for {sourceName} at {range.Item1}"); }
                    // Offsetting from Item1 avoids overflow from adding both bounds; for example,
                    // 10..15 gives mid 12, which splits into 10..12 and 13..15.
                    long mid = range.Item1 + ((range.Item2 - range.Item1) / 2L);
                    // The stack pops the range pushed last first.
                    if (maxCount.HasValue) { pending.Push((range.Item1, mid)); pending.Push((mid + 1L, range.Item2)); }
                    else { pending.Push((mid + 1L, range.Item2)); pending.Push((range.Item1, mid)); }
                    continue;
                }
                foreach (T0 message in batch.Messages) {
                    long key = keySelector(message);
                    if (bars.TryGetValue(key, out T0 existing)) {
                        // Duplicates from separate batches are compared by their serialized bytes.
                        if (Google.Protobuf.MessageExtensions.ToByteArray(existing).AsSpan().SequenceEqual(Google.Protobuf.MessageExtensions.ToByteArray(message))) { continue; }
                        throw new InvalidDataException($"cTrader trendbar request {sourceName} returned conflicting bars for key {key}");
                    }
                    bars[key] = message;
                }
            }
            // Values are not sorted by key.
            return bars.Values;
        }
    }
}
