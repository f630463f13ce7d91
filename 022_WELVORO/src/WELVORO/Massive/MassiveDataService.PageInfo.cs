/*
 * Declares nested records that group pages, each with request, response and continuation hashes,
 * into archive segments scoped by a security and a UTC window.
 */
using System;
using System.Collections.Generic;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    private sealed partial record DiskSpaceRequirement;

    /// <summary>
    /// Scope shared by all pages of one archive segment.
    /// </summary>
    private sealed record SecurityWindowGroup(DateTime FromUtc, DateTime ToUtc, string SecurityIdentity);

    /// <summary>
    /// FirstNs and LastNs are nullable, so a page may carry no boundary timestamps.
    /// </summary>
    private sealed record PageInfo(
        int Number,
        int Records,
        long? FirstNs,
        long? LastNs,
        string RequestIdentitySha256,
        string ResponseSha256,
        string ContinuationIdentitySha256);

    private sealed partial record ArchiveSegment(
        SecurityWindowGroup Scope,
        string LedgerSha256,
        string UnavailableReason,
        IReadOnlyList<PageInfo> Pages);
}
