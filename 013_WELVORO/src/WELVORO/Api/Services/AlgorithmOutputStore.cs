/*
 * Keeps a bounded in-memory queue of algorithm output entries, each stamped with an increasing
 * sequence number, and serves filtered pages of it by sequence cursor. Append trims oversized
 * fields, enqueues the entry, then evicts the oldest entries until both the count cap and the
 * character budget hold. Read filters under the same lock and reports the next cursor and whether
 * entries past the caller's cursor were evicted.
 */
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>Bounded, ordered, process-local algorithm logging source.</summary>
public sealed partial class AlgorithmOutputStore
{
    public const int Capacity = 5_000;
    public const int MaxMessageCharacters = 65_536;
    private const int MaxRetainedCharacters = 4 * 1_024 * 1_024;
    private long lastSequence;
    private int retainedCharacters;

    /// <summary>Allocates and appends in one step.</summary>
    public void Append(string jobId, AlgoOutputWsMessage message)
    {
        lock (gate)
        {
            var text = message.Message;
            var oversized = text.Length > MaxMessageCharacters;
            if (oversized)
            {
                // A 70,000-character message keeps 65,536 characters, or 65,535 if the cut leaves
                // a high surrogate at the end.
                text = text[..MaxMessageCharacters];
                // Do not retain an unmatched high surrogate after truncation.
                if (char.IsHighSurrogate(text[^1])) text = text[..^1];
            }
            var level = message.Level.Length <= 128
                ? message.Level
                : message.Level[..128];
            var source = message.Source?.Length > 1_024
                ? message.Source[..1_024]
                : message.Source;

            var entry = new AlgorithmOutputEntry(
                Interlocked.Increment(ref lastSequence), jobId, text, level, source,
                message.AlgoTimestamp, DateTime.UtcNow, oversized);
            buffer.Enqueue(entry);
            retainedCharacters += Estimate(entry);
            // Eviction is oldest-first, so the queue always holds the newest entries within both
            // limits.
            while (buffer.Count > Capacity || retainedCharacters > MaxRetainedCharacters)
                retainedCharacters -= Estimate(buffer.Dequeue());
        }
    }

    public AlgorithmOutputResponse Read(
        string jobId,
        string level,
        long afterSequence,
        int take,
        string? source = null,
        string? query = null,
        IReadOnlyCollection<string>? levels = null)
    {
        if (take is < 1 or > Capacity) throw new ArgumentOutOfRangeException(nameof(take));
        if (afterSequence < 0) throw new ArgumentOutOfRangeException(nameof(afterSequence));
        query = query?.Trim();
        lock (gate)
        {
            var levelFilter = new HashSet<string>(levels ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(level)) levelFilter.Add(level);
            // With an empty buffer, the oldest retained sequence is reported as one past the last
            // issued, so a caller already at the last sequence sees no gap.
            var firstRetained = buffer.TryPeek(out var first)
                ? first.Sequence
                : Interlocked.Read(ref lastSequence) + 1;
            // One extra match is fetched so hasMore can be known without counting every match.
            var selected = buffer.Where(v =>
                v.Sequence > afterSequence &&
                (string.IsNullOrEmpty(jobId) || v.JobId == jobId) &&
                (levelFilter.Count == 0 || levelFilter.Contains(v.Level)) &&
                (source == null || v.Source == source) &&
                (string.IsNullOrEmpty(query) || v.Message.Contains(query, StringComparison.OrdinalIgnoreCase)
                 || (v.Source?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)))
                .Take(take + 1).ToArray();
            var hasMore = selected.Length > take;
            var entries = selected.Take(take).ToArray();
            // With afterSequence 10, lastSequence 50 and no more matches, the cursor becomes 50,
            // so the next poll skips entries already scanned.
            var nextSequence = hasMore ? entries[^1].Sequence : Math.Max(afterSequence, Interlocked.Read(ref lastSequence));
            // If afterSequence is 10 and the oldest retained is 15, entries 11 to 14 were evicted
            // and the gap flag is true.
            return new AlgorithmOutputResponse(storeId, Interlocked.Read(ref lastSequence), firstRetained, nextSequence,
                hasMore, afterSequence < firstRetained - 1, Capacity, MaxMessageCharacters, entries);
        }
    }
}
