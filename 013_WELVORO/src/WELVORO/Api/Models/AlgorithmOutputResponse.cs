namespace WELVORO.Api.Models
{
    using System;
    using System.Collections.Generic;

    /// <summary>One retained line of a job's algorithm output; Truncated marks a message cut to the store's limit.</summary>
    public sealed record AlgorithmOutputEntry(
        long Sequence,
        string JobId,
        string Message,
        string Level,
        string? Source,
        DateTime? BarTimeUtc,
        DateTime TimestampUtc,
        bool Truncated);

    /// <summary>
    /// A page of algorithm output. GenerationId names the store's history; NextAfterSequence is the
    /// cursor for the next page; HistoryTruncated tells that entries after the caller's cursor were evicted.
    /// </summary>
    public sealed record AlgorithmOutputResponse(
        string GenerationId,
        long LatestSequence,
        long FirstRetainedSequence,
        long NextAfterSequence,
        bool HasMore,
        bool HistoryTruncated,
        int Capacity,
        int MaxMessageCharacters,
        IReadOnlyList<AlgorithmOutputEntry> Entries);
}
