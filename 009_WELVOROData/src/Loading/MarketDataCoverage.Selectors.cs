namespace WELVORO.Data.Loading;

public static partial class MarketDataCoverage
{
    /// <summary>Shared selectors and checks over coverage entries, receipts and provisional ranges.</summary>
    private sealed class CachedSelectors
    {
        public static readonly CachedSelectors Instance = new();

        public MarketDataCoverageReceipt GetReceipt(CoverageEntry2 entry) => entry.Receipt;
        public DateTime GetReceiptFromUtc(MarketDataCoverageReceipt receipt) => receipt.FromUtc;
        public DateTime GetReceiptStartUtc(MarketDataCoverageReceipt receipt) => receipt.FromUtc;
        public MarketDataCoverageIdentity GetIdentity(CoverageEntry2 entry) => entry.Identity;
        public MarketDataCoverageRange ToRange(ProvisionalRecord row) => new(row.FromUtc, row.ToUtc);
        public MarketDataCoverageIdentity GetRangeIdentity(ProvisionalRecord row) => row.Identity;
        public DateTime GetRangeFromUtc(ProvisionalRecord row) => row.FromUtc;

        public bool IsReceiptWellFormed(CoverageEntry2 entry) =>
            entry?.Identity is not null && entry.Receipt is { } receipt
            && IsUtcRange(receipt.FromUtc, receipt.ToUtc) && receipt.ObservationCount >= 0;

        public bool IsRangeWellFormed(ProvisionalRecord row) =>
            row?.Identity is not null && IsUtcRange(row.FromUtc, row.ToUtc);

        private static bool IsUtcRange(DateTime fromUtc, DateTime toUtc) =>
            fromUtc.Kind == DateTimeKind.Utc && toUtc.Kind == DateTimeKind.Utc && fromUtc <= toUtc;
    }

    /// <summary>Receipts of one identity whose recheck time lies ahead and whose observations belong to the current archive.</summary>
    private sealed class IdentityRecheckFilter
    {
        public MarketDataCoverageIdentity Identity2 = null!;
        public DateTime RecheckAfter;
        public ArchiveFingerprint? Archive2;

        public bool Matches(CoverageEntry2 entry) =>
            entry.Identity == Identity2 && entry.Receipt.RecheckAfterUtc > RecheckAfter
            && (entry.Receipt.ObservationCount == 0 || (Archive2 is not null && entry.Archive == Archive2));
    }

    private sealed class IdentityMatcher
    {
        public MarketDataCoverageIdentity ExpectedIdentity = null!;

        public bool Matches(ProvisionalRecord row) => row.Identity == ExpectedIdentity;
    }

    private sealed class ArchiveMatcher
    {
        public ArchiveFingerprint? Archive3;

        public bool MatchesArchive(CoverageEntry2 entry) => entry.Archive is not null && entry.Archive == Archive3;
    }

    private sealed class GridFilterContext
    {
        public TimeSpan Window;

        public bool IsWithinWindow(MarketDataCoverageRange range) => HasGridPointWithin(range.FromUtc, range.ToUtc, Window);
    }

    /// <summary>State of RecordAsync: the identity's retained receipts are bound to the rewritten archive.</summary>
    private sealed class LoadContext
    {
        public MarketDataCoverageIdentity Identity5 = null!;
        public DateTime RecheckAfter;
        public ArchiveFingerprint? Archive4;

        public bool IsRecheckDue(MarketDataCoverageReceipt receipt) => receipt.RecheckAfterUtc > RecheckAfter;
        public bool Matches(CoverageEntry2 entry) => entry.Identity != Identity5;
        public bool HasArchiveIfObserved(MarketDataCoverageReceipt receipt) => receipt.ObservationCount == 0 || Archive4 is not null;

        public CoverageEntry2 CreateObservation(MarketDataCoverageReceipt receipt) =>
            new(Identity5, receipt, receipt.ObservationCount == 0 ? null! : Archive4!);
    }

    /// <summary>State of RecordSuccessAsync: the completed query's identity, span, clock and archive.</summary>
    private sealed class CoverageQuery
    {
        public MarketDataCoverageIdentity TargetIdentity = null!;
        public DateTime FromUtc2;
        public DateTime ToUtc2;
        public DateTime RecheckCutoff;
        public ArchiveFingerprint? TargetArchive;

        public bool MatchesObservation(CoverageEntry2 entry) => entry.Identity != TargetIdentity;
        public bool IsRecheckAfterCutoff(MarketDataCoverageReceipt receipt) => receipt.RecheckAfterUtc > RecheckCutoff;

        public IEnumerable<ProvisionalRecord> EnumerateRanges(ProvisionalRecord row) =>
            row.Identity == TargetIdentity ? SplitProvisional(row, FromUtc2, ToUtc2) : [row];
    }
}
