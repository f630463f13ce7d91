/*
 * Pins one ticker's replay inputs at construction: the manifest partitions, the native shard's
 * length and last-write time, and each provider's unavailable-trade ledger with its hash. It then
 * measures the first and last replayable timestamps and re-checks the native file. Later calls
 * read only this captured state. CacheIdentity folds it into one key. HasPartitionOn tests
 * manifest ranges for a day. ReadTicksAsync rejects a foreign ticker, an end past the pinned
 * bound, or any unavailable range before handing off to ReadPartitionedTicks.
 * RequireNativeRevision can be called again to fail once the native file's length or write time
 * differs from what was captured.
 */
using Microsoft.Win32.SafeHandles;

namespace WELVORO.Data.Loading;

public static partial class CompactTradeArchive
{
    // The selected files are read on demand rather than copied wholesale into
    // memory. Fingerprints and file revision checks prevent a future selection
    // from silently replacing files that a run already manifested.
    public sealed partial class PinnedSelection
    {
        public PinnedSelection(
            string root,
            string ticker,
            DateTime? endExclusiveUtc,
            IReadOnlyList<(string Day, Manifest Manifest)> partitions,
            string? nativePath
        )
        {
            this.partitions = partitions;
            Dictionary<string, IReadOnlyList<UnavailableTradeRange>> unavailable =
                new(StringComparer.Ordinal);
            List<LedgerFingerprint> ledgers = [];
            selectionKey = ticker;
            nativeFilePath = nativePath;
            // Length and write time are read once here and become the baseline that
            // RequireNativeRevision and CacheIdentity compare against.
            if (nativePath is not null)
            {
                FileInfo nativeFile = new(nativePath);
                fileLength = nativeFile.Length;
                createdAt = nativeFile.LastWriteTimeUtc;
            }
            this.endExclusiveUtc = endExclusiveUtc;

            // Each distinct provider fingerprint is visited once under ordinal comparison, so
            // partitions sharing a provider share one ledger read, and partitions with a null
            // fingerprint are dropped by OfType and get no ledger.
            foreach (
                string providerTicker in partitions
                    .Select(partition => partition.Manifest.SelectionFingerprint)
                    .OfType<string>()
                    .Distinct(StringComparer.Ordinal)
            )
            {
                string ledgerPath = GetProviderUnavailableLedgerPath(root, providerTicker);
                byte[]? ledger;
                // A provider skipped here gets no entry in the map, and UnavailableRangesFor then
                // reports no outages for it.
                if (ledgerPath is not null)
                {
                    // A missing file or directory counts as an empty ledger recorded with a null
                    // hash, so a ledger that appears later still changes CacheIdentity; any other
                    // read error propagates out of the constructor.
                    try
                    {
                        ledger = File.ReadAllBytes(ledgerPath);
                    }
                    catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
                    {
                        ledger = null;
                    }
                    unavailable[providerTicker] = ledger is null
                        ? []
                        : ParseUnavailableRanges(
                            ledgerPath,
                            providerTicker,
                            ticker,
                            ledger
                        );
                    ledgers.Add(new LedgerFingerprint(
                        ledgerPath,
                        ledger is null ? null : Hash(ledger)
                    ));
                }
            }
            unavailableRanges = unavailable;
            fingerprints = ledgers;
            // Must run after unavailableRanges is assigned, because the range computation reaches
            // the ledgers through UnavailableRangesFor.
            availableRange = ComputeAvailableDateRange();
            // Checking right after the scan fails construction if the native file changed while it
            // was being measured.
            RequireNativeRevision();
        }

        public string Ticker => selectionKey;
        public string? NativePath => nativeFilePath;
        internal (DateTime? FirstUtc, DateTime? LastUtc) AvailableDateRange => availableRange;
        public IReadOnlyList<LedgerFingerprint> Ledgers => fingerprints;

        /// <summary>
        /// Equal only for selections of the same ticker, end bound, manifest blocks and windows,
        /// native file revision and outage ledgers.
        /// </summary>
        internal string CacheIdentity => Ticker + ":" + Hash(System.Text.Encoding.UTF8.GetBytes(string.Join('\n', partitions
            .Select(partition => $"{partition.Manifest.Generation}:{string.Join(',', partition.Manifest.Blocks.Select(block => block.Sha256))}:{string.Join(',', GetActiveWindows(partition.Manifest).Select(window => $"{window.StartUtc:O}-{window.EndUtc:O}"))}")
            .Append($"{endExclusiveUtc:O}:{NativePath}@{fileLength}/{createdAt.Ticks}")
            .Concat(fingerprints.Select(ledger => $"{ledger.Path}={ledger.Sha256}")))));

        /// <summary>
        /// Only the calendar date of the argument matters: a day counts when any partition has an
        /// effective range overlapping [day.Date, day.Date + 1 day).
        /// </summary>
        internal bool HasPartitionOn(DateTime day) =>
            partitions.Any(partition =>
                GetEffectiveSelectionRanges(
                    partition.Manifest,
                    day.Date,
                    day.Date.AddDays(1)
                ).Any()
            );

        /// <summary>
        /// With no end bound the scan runs to DateTime.MaxValue in UTC. Nanosecond results are
        /// divided by 100 into ticks, truncating, so a FirstNs of 1_000_000_150 gives 10_000_001
        /// ticks, i.e. 1.0000001 s after the Unix epoch.
        /// </summary>
        private (DateTime? FirstUtc, DateTime? LastUtc) ComputeAvailableDateRange()
        {
            DateTime effectiveEndExclusiveUtc = endExclusiveUtc ??
                DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc);
            DateTime startInclusiveUtc = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
            if (effectiveEndExclusiveUtc <= startInclusiveUtc)
                return default;

            // Manifest and provider ranges are half-open here and are turned into receipts with
            // inclusive ends before measurement.
            MarketDataCoverageReceipt[] manifestCoverage = partitions
                .SelectMany(partition => GetEffectiveSelectionRanges(
                    partition.Manifest,
                    startInclusiveUtc,
                    effectiveEndExclusiveUtc
                ))
                .Select(range => MakeCoverageReceipt(range.Item1, range.Item2))
                .ToArray();
            MarketDataCoverageReceipt[] providerCoverage = CollectUnavailableTrades(
                    Ticker,
                    partitions.Select(partition => partition.Manifest),
                    startInclusiveUtc,
                    effectiveEndExclusiveUtc,
                    UnavailableRangesFor
                )
                .Select(range => MakeCoverageReceipt(range.StartUtc, range.EndUtc))
                .ToArray();
            using SafeFileHandle? handle = NativePath is null
                ? null
                : AmmbHeaderReader.OpenRead(NativePath);

            // The header is only read when a native handle was opened; an unreadable header throws
            // with the reader's reason, and the handle is disposed when the method returns.
            AmmbHeader? header = null;
            if (
                handle is not null &&
                !AmmbHeaderReader.TryRead(handle, out header, out string reason)
            )
                throw new InvalidDataException(reason);

            // MeasureReplayRecords receives an inclusive end, hence the one-tick subtraction from
            // the exclusive bound.
            SelectionStatistics stats = MeasureReplayRecords(
                partitions,
                handle,
                header,
                startInclusiveUtc,
                effectiveEndExclusiveUtc.AddTicks(-1),
                manifestCoverage,
                providerCoverage,
                CancellationToken.None
            );
            return (
                stats.FirstNs.HasValue
                    ? DateTime.UnixEpoch.AddTicks(stats.FirstNs.Value / 100)
                    : null,
                stats.LastNs.HasValue
                    ? DateTime.UnixEpoch.AddTicks(stats.LastNs.Value / 100)
                    : null
            );
        }

        /// <summary>
        /// Converts a half-open range to an inclusive end by subtracting one tick, so [00:00, next
        /// 00:00) ends at 23:59:59.9999999.
        /// </summary>
        internal static MarketDataCoverageReceipt MakeCoverageReceipt(
            DateTime start,
            DateTime endExclusive
        ) => new(start, endExclusive.AddTicks(-1), 0, DateTime.UnixEpoch,
            DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc));

        /// <summary>
        /// Does nothing for selections without a native file; otherwise a deleted file, a different
        /// length or a different last-write time all throw.
        /// </summary>
        public void RequireNativeRevision()
        {
            if (NativePath is null)
                return;

            FileInfo nativeFile = new(NativePath);
            if (!nativeFile.Exists || nativeFile.Length != fileLength ||
                nativeFile.LastWriteTimeUtc != createdAt)
                throw new InvalidDataException(
                    $"Pinned native shard changed after manifest scan: {Ticker}."
                );
        }

        public IAsyncEnumerable<Core.Models.Tick> ReadTicksAsync(
            Core.Models.Symbol symbol,
            DateTime start,
            DateTime end,
            Func<DateTime, DateTime, IAsyncEnumerable<Core.Models.Tick>> fallback,
            CancellationToken token,
            TickReplayTimestampFilter timestampFilter
        )
        {
            // The end may equal the pinned exclusive bound but not exceed it; the start is not
            // checked against the selection.
            if (
                !string.Equals(Ticker, symbol.ToProviderSymbol().Ticker, StringComparison.Ordinal) ||
                (endExclusiveUtc is not null && end > endExclusiveUtc.Value)
            )
                throw new InvalidDataException(
                    $"Pinned replay selection does not cover the requested instrument and range: {symbol}."
                );
            IReadOnlyList<UnavailableTradeRange> unavailable = CollectUnavailableTrades(
                Ticker,
                partitions.Select(partition => partition.Manifest),
                start,
                end,
                UnavailableRangesFor
            );
            // Any outage overlapping the request aborts the read, and only the first range's
            // reason is reported.
            if (unavailable.Count > 0)
                throw new InvalidDataException(unavailable[0].Reason);
            return ReadPartitionedTicks(
                partitions,
                symbol,
                start,
                end,
                fallback,
                token,
                timestampFilter
            );
        }
        /// <summary>
        /// Providers with no ledger entry resolve to an empty list rather than null.
        /// </summary>
        private IReadOnlyList<UnavailableTradeRange> UnavailableRangesFor(string providerTicker) =>
            unavailableRanges.GetValueOrDefault(providerTicker) ?? [];

        /// <summary>
        /// Sha256 is null when the ledger file was absent at construction.
        /// </summary>
        public sealed record LedgerFingerprint(string Path, string? Sha256);
    }
}
