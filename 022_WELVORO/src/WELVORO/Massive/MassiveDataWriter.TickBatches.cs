/*
 * Writes batches of trade ticks to a file through the shared writer and records each batch's
 * time-key range, then reads a written file back as a checked tick stream. WriteAsync appends to
 * the offsets list, and each later batch is checked against the last range in it. ReadTicks checks
 * tick type, timestamp order and the final count.
 */
using System.Runtime.CompilerServices;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Massive.Models;

namespace WELVORO.Massive;

public sealed partial class MassiveDataWriter
{
    internal sealed partial class MassiveFileSession : IDisposable
    {
        public async Task WriteAsync(IReadOnlyList<MassiveTradeTick> ticks, CancellationToken ct)
        {
            if (ticks.Count == 0)
            {
                return;
            }

            // Min and Max scan the whole batch, so the batch itself need not be sorted; only its
            // range is recorded.
            long startKey = ToTimeKey(ticks.Min(t => t.TimestampUtc));
            long endKey = ToTimeKey(ticks.Max(t => t.TimestampUtc));

            // Batches must follow each other in strictly ascending time order.
            if (offsets.Count > 0 && startKey <= offsets[offsets.Count - 1].Item2)
            {
                // Equal keys also fail, so a batch that starts at the previous batch's end key is
                // rejected.
                throw new InvalidDataException(Resources.Messages.ro());
            }

            await writer.WriteTradeTickFileAsync(outputPath, symbol.Ticker, ticks, ct).ConfigureAwait(false);
            // The range is added only after the write returns, so a write that throws leaves no
            // range behind.
            offsets.Add((startKey, endKey));
        }

        public async IAsyncEnumerable<Tick> ReadTicks(string path, long expectedCount, [EnumeratorCancellation] CancellationToken ct)
        {
            // With a zero count the file is never opened.
            if (expectedCount == 0)
            {
                yield break;
            }

            var range = BinaryBarReader.GetTimestampRange(path);
            if (!range.HasValue)
            {
                throw new InvalidDataException(Resources.Messages.rM() + path + Resources.Messages.ah());
            }

            var (start, end) = range.Value;
            long count = 0;
            DateTime lastTimestamp = DateTime.MinValue;

            // The end bound is widened by one millisecond so the read range reaches past the
            // file's last timestamp.
            await foreach (var tick in BinaryBarReader.ReadTicksExactAsync(symbol, path, start, end.AddMilliseconds(1), TimeZoneInfo.Utc, null, ct).ConfigureAwait(false))
            {
                // Equal timestamps pass; only a step backwards or a non-trade tick throws.
                if (tick.TickType != TickType.Trade || tick.Timestamp < lastTimestamp)
                {
                    throw new InvalidDataException(Resources.Messages.rm() + path + Resources.Messages.ah());
                }

                count++;
                lastTimestamp = tick.Timestamp;
                yield return tick;
            }

            // This runs only after the stream ends, so a consumer has already received every tick
            // before a count mismatch throws.
            if (count != expectedCount)
            {
                throw new InvalidDataException($"{Resources.Messages.rN()}{count}{Resources.Messages.rn()}{expectedCount}{Resources.Messages.rO()}{path}{Resources.Messages.ah()}");
            }
        }

        private struct BatchState
        {
            public BinaryWriter Writer;
            public uint Position;
        }
    }
}
