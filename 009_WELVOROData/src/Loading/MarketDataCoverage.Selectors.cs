/*
 * Holds the predicates and projections that the coverage methods pass to LINQ. The context classes
 * carry the identity, clock and archive fingerprint that their lambdas compare against. Callers
 * must set these fields before running a query. RecordAsync fills RecordContext.Archive only after
 * reading the archive under both locks, so its archive-dependent checks are only meaningful after
 * that point.
 */
namespace WELVORO.Data.Loading;

public static partial class MarketDataCoverage
{
    /// <summary>Shared selectors and checks over coverage entries, receipts and provisional ranges.</summary>
    private sealed class CachedSelectors
    {
        /// <summary>
        /// The class has no fields, so one shared instance carries no state between callers.
        /// </summary>
        public static readonly CachedSelectors Instance = new();

        public MarketDataCoverageReceipt GetReceipt(FingerprintedCoverageEntry entry) => entry.Receipt;
        public DateTime GetReceiptFromUtc(MarketDataCoverageReceipt receipt) => receipt.FromUtc;
        public DateTime GetReceiptStartUtc(MarketDataCoverageReceipt receipt) => receipt.FromUtc;
        public MarketDataCoverageIdentity GetIdentity(FingerprintedCoverageEntry entry) => entry.Identity;
        public MarketDataCoverageRange ToRange(ProvisionalRecord row) => new(row.FromUtc, row.ToUtc);
        public MarketDataCoverageIdentity GetRangeIdentity(ProvisionalRecord row) => row.Identity;
        public DateTime GetRangeFromUtc(ProvisionalRecord row) => row.FromUtc;

        /// <summary>
        /// A null entry fails through the null-conditional access, and a null receipt fails the
        /// pattern. A zero observation count is well formed.
        /// </summary>
        public bool IsReceiptWellFormed(FingerprintedCoverageEntry entry) =>
            entry?.Identity is not null && entry.Receipt is { } receipt
            && IsUtcRange(receipt.FromUtc, receipt.ToUtc) && receipt.ObservationCount >= 0;

        public bool IsRangeWellFormed(ProvisionalRecord row) =>
            row?.Identity is not null && IsUtcRange(row.FromUtc, row.ToUtc);

        /// <summary>
        /// This mirrors EnsureUtcOrder but returns false instead of throwing. Equal bounds pass,
        /// and a Local or Unspecified kind fails even for the same instant.
        /// </summary>
        private static bool IsUtcRange(DateTime fromUtc, DateTime toUtc) =>
            fromUtc.Kind == DateTimeKind.Utc && toUtc.Kind == DateTimeKind.Utc && fromUtc <= toUtc;
    }

    /// <summary>Receipts of one identity whose recheck time lies ahead and whose observations belong to the current archive.</summary>
    private sealed class IdentityRecheckFilter
    {
        public MarketDataCoverageIdentity Identity = null!;
        public DateTime RecheckAfter;
        public ArchiveFingerprint? Archive;

        /// <summary>
        /// The comparison is strict, so a receipt whose recheck time equals RecheckAfter is
        /// excluded. If Archive is null, every observed receipt is rejected, and record equality
        /// compares all four fingerprint fields.
        /// </summary>
        public bool Matches(FingerprintedCoverageEntry entry) =>
            entry.Identity == Identity && entry.Receipt.RecheckAfterUtc > RecheckAfter
            && (entry.Receipt.ObservationCount == 0 || (Archive is not null && entry.Archive == Archive));
    }

    private sealed class IdentityMatcher
    {
        public MarketDataCoverageIdentity ExpectedIdentity = null!;

        public bool Matches(ProvisionalRecord row) => row.Identity == ExpectedIdentity;
    }

    private sealed class ArchiveMatcher
    {
        public ArchiveFingerprint? Archive;

        /// <summary>
        /// An entry with no fingerprint never matches, even when Archive is also null.
        /// </summary>
        public bool MatchesArchive(FingerprintedCoverageEntry entry) => entry.Archive is not null && entry.Archive == Archive;
    }

    private sealed class GridFilterContext
    {
        public TimeSpan Window;

        public bool IsWithinWindow(MarketDataCoverageRange range) => HasGridPointWithin(range.FromUtc, range.ToUtc, Window);
    }

    /// <summary>State of RecordAsync: the identity's retained receipts are bound to the rewritten archive.</summary>
    private sealed class RecordContext
    {
        public MarketDataCoverageIdentity Identity = null!;
        public DateTime RecheckAfter;
        public ArchiveFingerprint? Archive;

        /// <summary>
        /// RecordAsync sets RecheckAfter to now, so a receipt whose recheck time has already passed
        /// is dropped.
        /// </summary>
        public bool IsRecheckDue(MarketDataCoverageReceipt receipt) => receipt.RecheckAfterUtc > RecheckAfter;
        public bool IsOtherIdentity(FingerprintedCoverageEntry entry) => entry.Identity != Identity;
        public bool HasArchiveIfObserved(MarketDataCoverageReceipt receipt) => receipt.ObservationCount == 0 || Archive is not null;

        /// <summary>
        /// Receipts with observations only get here after passing HasArchiveIfObserved, so Archive
        /// is non-null for them. Zero-observation entries carry no fingerprint.
        /// </summary>
        public FingerprintedCoverageEntry CreateObservation(MarketDataCoverageReceipt receipt) =>
            new(Identity, receipt, receipt.ObservationCount == 0 ? null! : Archive!);
    }

    /// <summary>State of RecordSuccessAsync: the completed query's identity, span, clock and archive.</summary>
    private sealed class CoverageQuery
    {
        public MarketDataCoverageIdentity TargetIdentity = null!;
        public DateTime FromUtc;
        public DateTime ToUtc;
        /// <summary>
        /// This is the single now used both for the future cut-off and for recheck comparisons.
        /// </summary>
        public DateTime RecheckCutoff;
        public ArchiveFingerprint? TargetArchive;

        public bool IsOtherIdentity(FingerprintedCoverageEntry entry) => entry.Identity != TargetIdentity;
        public bool IsRecheckAfterCutoff(MarketDataCoverageReceipt receipt) => receipt.RecheckAfterUtc > RecheckCutoff;

        /// <summary>
        /// For example, a row from 10:00 to 12:00 with a span from 11:00 to 13:00 keeps 10:00 up to
        /// one tick before 11:00. Rows of other identities pass through unchanged.
        /// </summary>
        public IEnumerable<ProvisionalRecord> EnumerateRanges(ProvisionalRecord row) =>
            row.Identity == TargetIdentity ? SplitProvisional(row, FromUtc, ToUtc) : [row];
    }
}
