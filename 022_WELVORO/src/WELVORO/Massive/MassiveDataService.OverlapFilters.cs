/*
 * Turns an archive receipt into a stored, filtered receipt and defines small helpers that test
 * security windows and quote archive manifests against time bounds. FilterReceiptAsync waits for
 * the loader's pending work, certifies the receipt, processes it only when certification reports
 * it was not reused, then records its manifest hash and capture time and stores it. The window
 * tests compare FromUtc and ToUtc with strict inequalities, so a window that only touches a bound
 * does not count. The quote read contexts accept a manifest only when its coverage, merged with
 * excluded ranges, leaves no gap over the requested span. The save context buffers ticks and
 * writes them out as compressed blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Massive.Models;

namespace WELVORO.Massive
{
    public sealed
    partial
    class MassiveDataService: IDisposable
    {
        private sealed partial class SourceArchiveLoader
        {
            /// <summary>
            /// Every field except the manifest hash and capture time is set before certification
            /// runs. ProcessReceiptAsync therefore sees the receipt without those two values, and
            /// the stored copy has both.
            /// </summary>
            internal async Task<MassiveFilteredSourceReceipt>
            FilterReceiptAsync
            (
                MassiveMarketArchiveReceipt receipt, IReadOnlyDictionary<string, long> symbolRecords
            )
            {
                // WaitAsync ends this wait when Cancellation fires, even if the pending task is
                // still running, and the cancellation surfaces as an exception from this method.
                await this.PendingTask.WaitAsync( this.Cancellation ).ConfigureAwait( false );
                // The symbol counts are copied into a new dictionary with ordinal keys, so later
                // edits to the caller's dictionary do not change the receipt.
                MassiveFilteredSourceReceipt
                    filtered =
                        new ()
                        {
                            CohortSha256 = this.ProviderName, SourceFingerprintId = this.Archive.SourceFingerprintId, Source = receipt,
                            SelectedRecords = receipt.Records,
                            SelectedSymbolRecords =
                                new Dictionary<string, long>( collection: symbolRecords, comparer: StringComparer.Ordinal )
                        };
                filtered.SelectedBytes += receipt.StoredBytes;
                global::Archive.ArchiveLoader.ReceiptManifestState
                    state = await this.Archive.CertifyAsync( receipt, symbolRecords, this.Cancellation, null ).ConfigureAwait( continueOnCapturedContext: false );
                // A reused certification skips processing, but the hash, timing and store steps
                // below still run.
                if ( !state.Reused )
                    await this.Owner.ProcessReceiptAsync( filtered, state, this.Cancellation ).ConfigureAwait( continueOnCapturedContext: false );
                // The key is the source path resolved and then made relative to the archive, so
                // different spellings of the same file map to one entry.
                filtered.ManifestHashes
                        [key: this.Owner.ToRelativeArchivePath( this.Owner.ResolveArchivePath( receipt.SourcePath ) )] =
                    receipt.Sha256;
                // Elapsed time is read just before storing, so it includes the certification and
                // processing above.
                filtered.CaptureSeconds = this.Timer.Elapsed.TotalSeconds;
                await MassiveDataService.StoreReceiptAsync( this.ErrorMessage, filtered, this.Cancellation ).ConfigureAwait( continueOnCapturedContext: false );
                return filtered;
            }
        }

        /// <summary>
        /// The window must strictly cover the whole StartUtc to EndUtc span, not just intersect it.
        /// </summary>
        private sealed class
        OverlapFilter
        {
            public DateTime
                StartUtc;

            public DateTime
                EndUtc;

            public Func<MassiveArchiveSecurityWindow, bool> Predicate;

            public OverlapFilter() { }

            /// <summary>
            /// True only when the window starts before StartUtc and ends after EndUtc, both
            /// strictly, and its quote availability matches the resource value.
            /// </summary>
            internal Boolean Overlaps ( MassiveArchiveSecurityWindow window ) => window.QuoteAvailability == Resources.Messages.bi ()
                                                                   && window.FromUtc < this.StartUtc
                                                                   && window.ToUtc > this.EndUtc;
        }

        /// <summary>
        /// A standard half-open overlap test. A window from 10:00 to 11:00 against an interval from
        /// 11:00 to 12:00 gives 11:00 &gt; 11:00 as false, so it is not counted.
        /// </summary>
        private sealed class
        IntervalScope
        {
            public MassiveProviderUnavailableInterval
                UnavailableInterval;

            public IntervalScope() { }

            internal Boolean IsWithinUnavailable ( MassiveArchiveSecurityWindow window ) => window.FromUtc < this.UnavailableInterval.ToUtc
                                                                   && window.ToUtc > this.UnavailableInterval.FromUtc;
        }

        /// <summary>
        /// Only Item3, used as the start, and Item4, used as the end, take part in the test. The
        /// date, flag and dictionary items are carried but not read here.
        /// </summary>
        private sealed class
        TupleWindowFilter
        {
            public (DateOnly, Boolean, DateTime, DateTime, IReadOnlyDictionary<string, long>)
                WindowTuple;

            internal Boolean IsInTupleRange ( MassiveArchiveSecurityWindow window ) => window.FromUtc < this.WindowTuple.Item4
                                                                   && window.ToUtc > this.WindowTuple.Item3;
        }

        private sealed class
        QuoteArchiveReadContext
        {
            public IReadOnlyList<(DateTime, DateTime)>
                ExcludedRanges;

            public DateTime
                Day;

            public Boolean
                Enabled;

            public MassiveQuoteStorageMode?
                StorageMode;

            /// <summary>
            /// Passes only when DescribeManifest returns null and no coverage gap is found in the
            /// 24 hours starting at Day. Excluded ranges are merged into the coverage, so time
            /// inside them is not reported as a gap.
            /// </summary>
            internal Boolean AcceptsArchive ( MassiveQuoteArchive.ArchiveManifest manifest ) =>
                MassiveQuoteArchive.DescribeManifest ( manifest ) == null
                && MassiveQuoteArchive.FindFirstCoverageGap
                   (
                       MassiveDataService.MergeTimeWindows ( MassiveQuoteArchive.MergeCoverage ( manifest ), this.ExcludedRanges ),
                       this.Day, this.Day.AddDays ( value: 1.0 )
                   ) == null;

            /// <summary>
            /// Enabled is checked first, so a disabled context returns false without merging any
            /// coverage.
            /// </summary>
            internal Boolean AcceptsWithMode ( MassiveQuoteArchive.ArchiveManifest manifest ) => this.Enabled
                                                                   && this.AcceptsArchive ( manifest )
                                                                   && MassiveDataService.MatchesStorageMode ( manifest, this.StorageMode );
        }

        private sealed class
        QueryWindow
        {
            public IReadOnlyList<(DateTime, DateTime)>
                ExcludedWindows;

            public DateTime
                SliceStart;

            public DateTime
                SliceEnd;

            /// <summary>
            /// Same test as AcceptsArchive, but over an arbitrary SliceStart to SliceEnd span
            /// instead of a fixed day.
            /// </summary>
            internal Boolean AcceptsSlice ( MassiveQuoteArchive.ArchiveManifest manifest ) =>
                MassiveQuoteArchive.DescribeManifest ( manifest ) == null
                && MassiveQuoteArchive.FindFirstCoverageGap
                   (
                       MassiveDataService.MergeTimeWindows ( MassiveQuoteArchive.MergeCoverage ( manifest ), this.ExcludedWindows ),
                       this.SliceStart, this.SliceEnd
                   ) == null;
        }

        private sealed class
        QuoteArchiveSaveContext
        {
            public List<MassiveQuoteTick>
                Ticks;

            public String
                SourcePath;

            public MassiveQuoteArchive.ArchiveManifest
                Archive;

            public CancellationToken
                CancelToken;

            public DateTime
                StartUtc;

            public DateTime
                EndUtc;

            /// <summary>
            /// An empty buffer writes no block. Each block gets the context's full StartUtc and
            /// EndUtc as coverage, not the times of its own ticks.
            /// </summary>
            internal async Task WriteAsync ()
            {
                if ( this.Ticks.Count == 0 )
                    return;
                MassiveQuoteArchive.ArchiveBlock
                    block =
                        await MassiveQuoteArchive.CompressQuoteBlockAsync
                        (
                            this.SourcePath, this.Archive, this.Ticks, this.CancelToken,
                            CompressionLevel.SmallestSize
                        ).ConfigureAwait ( continueOnCapturedContext: false );
                block.Transport = Resources.Messages.bK ();
                block.CoverageStartUtc = this.StartUtc;
                block.CoverageEndUtc = this.EndUtc;
                // The block is added to the manifest before the buffer is cleared, so the ticks
                // are held by the block rather than lost.
                this.Archive.Blocks.Add ( block );
                this.Ticks.Clear ();
                MassiveDataService.EnsureDiskSpace ( this.SourcePath );
            }

            /// <summary>
            /// The buffer is flushed each time it reaches 50000 ticks. Any smaller final batch
            /// stays buffered until WriteAsync is called directly.
            /// </summary>
            internal async Task AddTickAsync ( MassiveQuoteTick tick )
            {
                this.Ticks.Add ( item: tick );
                if ( this.Ticks.Count == 50000 )
                    await this.WriteAsync ().ConfigureAwait ( continueOnCapturedContext: false );
            }
        }

        private sealed class
        ProofWriter
        {
            public ArchiveProof
                Proof;

            /// <summary>
            /// Writes the whole proof byte array in one call. The ValueTask is turned into a Task
            /// to match the return type.
            /// </summary>
            internal Task WriteProofAsync ( Stream stream, CancellationToken cancellationToken ) => stream.WriteAsync ( this.Proof.ProofBytes, cancellationToken ).AsTask ();
        }

        private sealed class
        SecurityWindowSource
        {
            public DateTime
                UpperBoundUtc;

            public DateTime
                LowerBoundUtc;

            /// <summary>
            /// Windows that only touch a bound, such as one ending exactly at LowerBoundUtc, are
            /// excluded.
            /// </summary>
            internal Boolean OverlapsRange ( MassiveArchiveSecurityWindow window ) => window.FromUtc < this.UpperBoundUtc
                                                                   && window.ToUtc > this.LowerBoundUtc;

            /// <summary>
            /// Returns the intersection: the later of the two starts and the earlier of the two
            /// ends. A window from 09:00 to 17:00 with bounds from 10:00 to 12:00 gives 10:00 to
            /// 12:00. For a window that fails OverlapsRange, the returned start can fall after the
            /// end.
            /// </summary>
            internal (DateTime, DateTime) ClipToRange ( MassiveArchiveSecurityWindow window ) =>
                ( window.FromUtc > this.LowerBoundUtc ? window.FromUtc : this.LowerBoundUtc,
                  window.ToUtc < this.UpperBoundUtc ? window.ToUtc : this.UpperBoundUtc );
        }

        /// <summary>
        /// OverlapsBound is a containment test like OverlapFilter's, but without the quote
        /// availability check. Predicate is only stored here.
        /// </summary>
        private sealed class
        MergeContext
        {
            public DateTime
                StartUtc;

            public DateTime
                EndUtc;

            public Func<MassiveArchiveSecurityWindow, bool> Predicate;

            internal Boolean OverlapsBound ( MassiveArchiveSecurityWindow window ) => window.FromUtc < this.StartUtc
                                                                   && window.ToUtc > this.EndUtc;
        }

        /// <summary>
        /// OverlapsSpan uses the same strict containment rule: the window must start before
        /// StartUtc and end after EndUtc.
        /// </summary>
        private sealed class
        ArchiveCursor
        {
            public DateTime
                StartUtc;

            public DateTime
                EndUtc;

            internal Boolean OverlapsSpan ( MassiveArchiveSecurityWindow window ) => window.FromUtc < this.StartUtc
                                                                   && window.ToUtc > this.EndUtc;
        }

        private sealed partial class
        SymbolWindowFilter
        {
            /// <summary>
            /// Holds a label and two window predicates. No code in this class calls them.
            /// </summary>
            public String
                Label;

            public Func<MassiveArchiveSecurityWindow, bool> FirstFilter;

            public Func<MassiveArchiveSecurityWindow, bool> SecondFilter;
        }
    }
}
