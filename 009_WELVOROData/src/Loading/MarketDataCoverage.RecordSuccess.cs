/*
 * Records a successful market-data fetch for one identity over a UTC range by rewriting the
 * coverage archive under an in-process lock and a cross-process file lock. The range is clamped to
 * the current time and given a recheck time. The evidence list is then rebuilt from three sources:
 * archive entries accepted by the query's IsOtherIdentity filter, earlier ledger receipts trimmed
 * to the parts outside the new range, and one or two new receipts. That list is written back
 * together with the provisional records.
 */
using System.Security.Cryptography;
using System.Text;
using WELVORO.Core.Concurrency;
using App.Text;

namespace WELVORO.Data.Loading;

public static partial class MarketDataCoverage
{
    public static async Task RecordSuccessAsync(
        MarketDataCoverageIdentity identity,
        DateTime from,
        DateTime to,
        MarketDataCoverageRange? fetchWindow,
        string dailyDataRoot,
        long observationCount,
        DateTime? hydrationWatermarkUtc = null,
        IReadOnlyList<MarketDataCoverageReceipt>? fallbackLedger = null,
        CancellationToken ct = default)
    {
        var query = new CoverageQuery();
        query.TargetIdentity = identity;
        query.FromUtc = from;
        query.ToUtc = to;
        EnsureUtcOrder(query.FromUtc, query.ToUtc);
        if (fetchWindow is not null)
            EnsureUtcOrder(fetchWindow.FromUtc, fetchWindow.ToUtc);
        if (observationCount < 0)
            throw new ArgumentOutOfRangeException(StringTable.LoadString1147());

        // A range that starts after now records nothing, and one that ends after now is cut back
        // to now.
        query.RecheckCutoff = DateTime.UtcNow;
        if (query.FromUtc > query.RecheckCutoff)
            return;
        if (query.ToUtc > query.RecheckCutoff)
            query.ToUtc = query.RecheckCutoff;

        // A caller watermark wins. Otherwise the recheck comes after one day if nothing was
        // observed or the range ends within the last 7 days, and after 30 days if not. For
        // example, a range ending 10 days ago with 5 observations gives now plus 30 days.
        var recheckAfterUtc = hydrationWatermarkUtc ?? query.RecheckCutoff.Add(
            observationCount == 0 || query.ToUtc > query.RecheckCutoff.AddDays(-7)
                ? TimeSpan.FromDays(1)
                : TimeSpan.FromDays(30));
        if (recheckAfterUtc.Kind != DateTimeKind.Utc)
            throw new ArgumentOutOfRangeException(StringTable.LoadString1148());
        // The recheck must fall strictly after now, so a watermark at or before now is rejected.
        if (recheckAfterUtc <= query.RecheckCutoff)
            throw new ArgumentOutOfRangeException(StringTable.LoadString1148());

        var horizon = query.RecheckCutoff.AddDays(-7);
        // A range with data that crosses the 7-day horizon is stored as two receipts. The older
        // part is rechecked after 30 days, and the recent part after the computed time, which is
        // one day here.
        var splitAtHorizon = !hydrationWatermarkUtc.HasValue
            && observationCount > 0
            && query.FromUtc < horizon
            && query.ToUtc >= horizon;

        // The path is made absolute first, so different spellings of one root share both locks and
        // the same hashed lock key.
        dailyDataRoot = Path.GetFullPath(dailyDataRoot);
        using var hydrationGate = await archiveLock.AcquireAsync(dailyDataRoot, ct).ConfigureAwait(false);
        using var fileGate = await CrossProcessFileLock.AcquireAsync(
            Path.Combine(Path.GetDirectoryName(dailyDataRoot)!, StringTable.LoadString1139()),
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(dailyDataRoot))),
            ct).ConfigureAwait(false);

        query.TargetArchive = ComputeArchiveFingerprint(dailyDataRoot);
        // Receipts with observations need an archive fingerprint.
        if (observationCount > 0 && query.TargetArchive is null)
            throw new InvalidDataException(StringTable.LoadString1149());

        var snapshot = ReadArchive(dailyDataRoot);
        var evidence = snapshot.Entries
            .Where(query.IsOtherIdentity)
            .ToList();

        var ledger = fallbackLedger ?? Read(dailyDataRoot, query.TargetIdentity, query.RecheckCutoff);
        // Each receipt keeps only its parts outside the new range: the part before ends one tick
        // before FromUtc, and the part after starts one tick after ToUtc. For example, receipt
        // days 1–10 with new range 4–6 leaves 1 to just before 4 and just after 6 to 10. A receipt
        // fully inside the range is dropped.
        foreach (var receipt in ledger.Where(query.IsRecheckAfterCutoff))
        {
            if (receipt.ObservationCount > 0 && query.TargetArchive is null)
                continue;
            if (receipt.FromUtc < query.FromUtc)
            {
                evidence.Add(new FingerprintedCoverageEntry(query.TargetIdentity, receipt with
                {
                    ToUtc = receipt.ToUtc < query.FromUtc ? receipt.ToUtc : query.FromUtc.AddTicks(-1),
                }, receipt.ObservationCount == 0 ? null : query.TargetArchive));
            }
            if (receipt.ToUtc > query.ToUtc)
            {
                evidence.Add(new FingerprintedCoverageEntry(query.TargetIdentity, receipt with
                {
                    FromUtc = receipt.FromUtc > query.ToUtc ? receipt.FromUtc : query.ToUtc.AddTicks(1),
                }, receipt.ObservationCount == 0 ? null : query.TargetArchive));
            }
        }

        if (splitAtHorizon)
        {
            evidence.Add(new FingerprintedCoverageEntry(query.TargetIdentity,
                new MarketDataCoverageReceipt(query.FromUtc, horizon.AddTicks(-1), observationCount, query.RecheckCutoff, query.RecheckCutoff.AddDays(30)),
                query.TargetArchive));
            evidence.Add(new FingerprintedCoverageEntry(query.TargetIdentity,
                new MarketDataCoverageReceipt(horizon, query.ToUtc, observationCount, query.RecheckCutoff, recheckAfterUtc),
                query.TargetArchive));
        }
        else
        {
            // A zero-observation receipt is stored without a fingerprint.
            evidence.Add(new FingerprintedCoverageEntry(query.TargetIdentity,
                new MarketDataCoverageReceipt(query.FromUtc, query.ToUtc, observationCount, query.RecheckCutoff, recheckAfterUtc),
                observationCount == 0 ? null : query.TargetArchive));
        }

        var provisional = AppendProvisional(snapshot.Provisional, query.TargetIdentity, fetchWindow)
            .SelectMany(query.EnumerateRanges)
            .ToArray();
        await WriteArchiveAsync(dailyDataRoot, evidence, provisional, ct).ConfigureAwait(false);
    }

    private static IEnumerable<ProvisionalRecord> SplitProvisional(ProvisionalRecord record, DateTime fromUtc, DateTime toUtc)
    {
        // A record disjoint from the range is returned whole. An overlapping one yields zero, one
        // or two pieces outside the range.
        if (record.ToUtc < fromUtc || record.FromUtc > toUtc)
        {
            yield return record;
            yield break;
        }

        if (record.FromUtc < fromUtc)
            yield return record with { ToUtc = fromUtc.AddTicks(-1) };

        if (record.ToUtc > toUtc)
            yield return record with { FromUtc = toUtc.AddTicks(1) };
    }
}
