/*
 * Writes the pointer file that records which archive partitions and time windows are current, and
 * defines small helper classes whose fields are set first and whose methods are then passed on as
 * predicates, selectors or write callbacks. WriteManifestAsync hashes the new archive bytes and
 * compares them with the existing pointer. It then merges windows and trims older partitions'
 * windows. Finally it writes either the given bytes or a version-2 envelope that lists the
 * surviving partitions together with the new one. Most helpers compare UTC windows or nanosecond
 * ranges whose ends are exclusive.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using WELVORO.Core;
using App.Text;

namespace WELVORO.Data.Loading;

public static partial class CompactTradeArchive
{
    private sealed partial class SameSecurityCoveringFilter
    {
        internal bool Covers(SelectionWindow window)
        {
            // True only when the window has the same security and fully contains the covering
            // window; equal bounds count as containment.
            return window.SecurityIdentity == coveringWindow.SecurityIdentity && window.StartUtc <= coveringWindow.StartUtc && window.EndUtc >= coveringWindow.EndUtc;
        }
    }

    private sealed class OverlapFilter
    {
        public Manifest limitWindow;

        internal bool Overlaps(SelectionWindow window)
        {
            // Half-open overlap test, so windows that only touch do not overlap: a window ending
            // at 10:00 does not overlap a limit starting at 10:00.
            return window.StartUtc < limitWindow.EndUtc && window.EndUtc > limitWindow.StartUtc;
        }

        internal SelectionWindow ClipToWindow(SelectionWindow window)
        {
            // Clamps both ends into the limit. For example, window 09:00–12:00 with limit
            // 10:00–11:00 becomes 10:00–11:00. Only meaningful after Overlaps returned true,
            // otherwise start can exceed end.
            return window with
            {
                StartUtc = window.StartUtc < limitWindow.StartUtc ? limitWindow.StartUtc : window.StartUtc,
                EndUtc = window.EndUtc > limitWindow.EndUtc ? limitWindow.EndUtc : window.EndUtc
            };
        }
    }

    private sealed class ByteStreamWriter
    {
        public byte[] payloadBytes;

        internal Task WriteBytesAsync(Stream stream, CancellationToken cancellationToken)
        {
            return stream.WriteAsync(payloadBytes, cancellationToken).AsTask();
        }
    }

    private sealed class ArchiveContext
    {
        public string propertyName;
        public string expectedValue;
        public Func<JsonProperty, bool> propertyPredicate;

        internal bool MatchesProperty(JsonProperty property)
        {
            // Name matches by path suffix, and the value is compared ordinally as a string.
            // JsonElement.GetString throws when the value is neither a string nor null.
            return MatchesPathSuffix(property.Name, propertyName) && property.Value.GetString() == expectedValue;
        }
    }

    private sealed class ArchiveReader
    {
        public List<SelectionWindow> windows;

        internal IEnumerable<SelectionWindow> SelectWindowsForSecurity(SelectionWindow window)
        {
            SecurityMatch match = new SecurityMatch();
            match.selectedWindow = window;
            // Only windows of the selected window's security, sorted by start, are handed to
            // EnumerateWindowChain, which starts from the selected window.
            return EnumerateWindowChain(match.selectedWindow, windows.Where(match.MatchesSecurity).OrderBy(DelegateCache.Shared.WindowStartOfI).ToList());
        }
    }

    private sealed class SecurityMatch
    {
        public SelectionWindow selectedWindow;

        internal bool MatchesSecurity(SelectionWindow window)
        {
            return window.SecurityIdentity == selectedWindow.SecurityIdentity;
        }
    }

    private sealed class WindowCursor
    {
        public DateTime startLimitUtc;
        public DateTime endLimitUtc;
        public string securityIdentity;

        internal bool OverlapsSecurityRange(SelectionWindow window)
        {
            // Matches windows that span the whole start–end limit. A null security identity
            // accepts any security.
            return window.StartUtc <= startLimitUtc && window.EndUtc >= endLimitUtc && (securityIdentity == null || window.SecurityIdentity == securityIdentity);
        }
    }

    private sealed class ReplayState
    {
        public IReadOnlyList<MarketDataCoverageReceipt> receipts;
        public Func<(DateTime, DateTime), IEnumerable<MarketDataCoverageRange>> rangeSelector;

        internal IEnumerable<MarketDataCoverageRange> GetUncoveredRangesForScope((DateTime, DateTime) scope)
        {
            // Converts the exclusive scope end to an inclusive one by stepping back one tick.
            // Scope 00:00–01:00 queries up to 00:59:59.9999999, so the next scope's first tick is
            // not counted twice.
            return MarketDataCoverage.GetUncoveredRanges(scope.Item1, scope.Item2.AddTicks(-1L), receipts);
        }
    }

    private sealed class BlockNsOverlap
    {
        public Block block;

        internal bool OverlapsBlockStart((long, long) range)
        {
            // True when the half-open range covers the whole block. For block 10..20, range
            // (10,21) matches but (10,20) does not, because 20 is excluded.
            return range.Item1 <= block.FirstNs && range.Item2 > block.LastNs;
        }

        internal bool OverlapsBlockEnd((long, long) range)
        {
            // True when the half-open range and the inclusive block span share any nanosecond. For
            // block 10..20, range (20,25) matches and (21,25) does not.
            return range.Item1 <= block.LastNs && range.Item2 > block.FirstNs;
        }
    }

    private sealed class SelectionRow
    {
        public long startNs;

        internal bool ContainsStartNs((long, long) range)
        {
            // Start is inclusive and end exclusive: with range (100,200), 100 is contained and 200
            // is not.
            return startNs >= range.Item1 && startNs < range.Item2;
        }
    }

    private sealed class BlockPayload
    {
        public ExactColumnBlock.Encoded encodedBlock;
        public string[][] rowValues;

        internal Task WriteEncodedBytesAsync(Stream stream, CancellationToken cancellationToken)
        {
            return stream.WriteAsync(encodedBlock.Bytes, cancellationToken).AsTask();
        }

        internal bool RowEqualsAt(string[] values, int index)
        {
            return !new ReadOnlySpan<string>(values).SequenceEqual(rowValues[index], StringComparer.Ordinal);
        }
    }

    private static async Task WriteManifestAsync(string directory, Manifest manifest, byte[] archiveBytes, CancellationToken cancellationToken)
    {
        string pointerPath = Path.Combine(directory, StringTable.Literal163());
        string contentHash = Hash(archiveBytes);
        // Without an existing pointer file, the archive bytes are written as they are.
        if (File.Exists(pointerPath))
        {
            ArchiveLoadState state = new ArchiveLoadState();
            byte[] pointerBytes = await ReadAllBytesAsync(pointerPath, cancellationToken).ConfigureAwait(false);
            CurrentSelection current = await ReadCurrentPartitionsAsync(pointerPath, pointerBytes, cancellationToken).ConfigureAwait(false);
            // An identical pointer already exists, so nothing is written.
            if (current.PointerSha256 == contentHash)
            {
                return;
            }
            List<SelectionWindow> existingWindows = current.Partitions.SelectMany(DelegateCache.Shared.PartitionWindowsOf).OrderBy(DelegateCache.Shared.WindowStartOfB).ToList();
            state.windows = MergeWindowsChronologically(manifest, existingWindows);
            // No merged windows remain, so the existing pointer file is left untouched.
            if (state.windows.Count == 0)
            {
                return;
            }
            List<PartitionEntry> entries = new List<PartitionEntry>();
            foreach (CurrentPartition partition in current.Partitions)
            {
                // Runs before the generation check, so every existing partition must match the new
                // manifest's symbol and range.
                EnsureSameSymbolAndRange(partition.Manifest, manifest);
                // The partition with the new generation is skipped; the new entry is added after
                // the loop.
                if (partition.Manifest.Generation == manifest.Generation)
                {
                    continue;
                }
                List<SelectionWindow> remaining = GetActiveWindows(partition.Manifest).SelectMany(state.SplitWindows).ToList();
                if (remaining.Count > 0)
                {
                    // Partitions whose windows were all split away are dropped from the envelope.
                    entries.Add(new PartitionEntry(partition.Manifest.Generation, partition.Sha256, remaining));
                }
            }
            if (current.Partitions.Count == 1)
            {
                // With exactly one existing partition, the previous pointer bytes are written to
                // that partition's path before the pointer is replaced.
                await WriteBytesAsync(current.Partitions[0].Path, pointerBytes, cancellationToken).ConfigureAwait(false);
            }
            if (entries.Count > 0)
            {
                entries.Add(new PartitionEntry(manifest.Generation, contentHash, state.windows));
                List<PartitionEntry> ordered = entries.OrderBy(DelegateCache.Shared.SegmentEarliestStart).ToList();
                // Version-2 envelope ordered by segment start. When no older partition survives,
                // the plain archive bytes are written instead.
                archiveBytes = JsonSerializer.SerializeToUtf8Bytes(new ArchiveEnvelope(2, ordered), JsonOptions);
            }
        }
        await WriteFileAtomicallyAsync(pointerPath, archiveBytes, cancellationToken).ConfigureAwait(false);
    }

    [StructLayout(LayoutKind.Auto)]
    private partial struct AppendBlockStateMachine : IAsyncStateMachine
    {
        /// <summary>
        /// Resume point between awaits; the fields below carry the arguments and locals that must
        /// survive each suspension.
        /// </summary>
        public int State;
        public AsyncTaskMethodBuilder Builder;
        public IReadOnlyList<Row> Rows;
        public string[] Columns;
        public Manifest Manifest;
        public CompressionLevel Compression;
        public string OutputDirectory;
        public CancellationToken Cancellation;
        private BlockPayload Payload;
        private string[] columnNames;
        private long firstNs;
        private Block block;
        private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter configuredAwaiter;
        private ConfiguredTaskAwaitable<ExactColumnBlock.Decoded>.ConfiguredTaskAwaiter decodedAwaiter;
    }
}
