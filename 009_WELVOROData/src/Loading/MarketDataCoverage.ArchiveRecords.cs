/*
 * Private records that hold market-data coverage state: identity and receipt pairs, a versioned
 * archive shape made for JSON serialization, an in-memory snapshot of fingerprinted entries, and
 * provisional identity time ranges.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WELVORO.Data.Loading;

public static partial class MarketDataCoverage
{
    private sealed partial record CoverageEntry(MarketDataCoverageIdentity Identity, MarketDataCoverageReceipt Receipt);

    /// <summary>
    /// When Provisional is null it is left out of the written JSON, and it defaults to null when
    /// not supplied.
    /// </summary>
    private sealed record ArchiveFile(
        int Version,
        string ArchivePath,
        IReadOnlyList<FingerprintedCoverageEntry> Entries,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<ProvisionalRecord>? Provisional = null);

    /// <summary>
    /// Provisional is non-nullable here, unlike in ArchiveFile.
    /// </summary>
    private sealed record CoverageSnapshot(IReadOnlyList<FingerprintedCoverageEntry> Entries, IReadOnlyList<ProvisionalRecord> Provisional);

    private sealed partial record ProvisionalRecord(MarketDataCoverageIdentity Identity, DateTime FromUtc, DateTime ToUtc);
}
