/*
 * Small state-holding helper classes whose instance methods are handed to LINQ calls such as Any,
 * All and Select as predicates and projections. They filter archive security windows, partitions
 * and unavailable intervals by date range. Overlap tests compare each start against the other end
 * with strict < and >, so ranges that only touch at an endpoint do not overlap. The helpers reach
 * shared context through chained fields: ArchivePartitionFilter reads the day context via
 * UnavailableFilter.RangeFilter.DayFilter, so every link must be set before its predicates run.
 * The matchers are created once per compared scope and hold that scope as a field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Data.Loading;
using Resources;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    private sealed partial class DayDownloadContext
    {
        /// <summary>
        /// Keeps windows whose quote availability equals ArchiveLayout.bi() and that overlap the 24
        /// hours starting at SelectedDay. For example, a window ending exactly at SelectedDay is
        /// excluded, because ToUtc must be strictly later.
        /// </summary>
        internal bool MatchesQuoteWindow(MassiveArchiveSecurityWindow window)
        {
            return window.QuoteAvailability == ArchiveLayout.bi()
                && window.FromUtc < SelectedDay.AddDays(1)
                && window.ToUtc > SelectedDay;
        }
    }

    /// <summary>
    /// Holds one bounds pair, with Item1 as start and Item2 as end, plus delegates. All three
    /// methods below read Bounds.
    /// </summary>
    private sealed class CohortIndex
    {
        public (DateTime, DateTime) Bounds;
        public DayDownloadContext DayFilter;
        public Func<MassiveArchiveSecurityWindow, bool> WindowPredicate;
        public Func<MassiveArchiveSecurityWindow, (DateTime, DateTime)> WindowRangeSelector;
        public Func<CompactTradeArchive.CurrentPartition, IEnumerable<(DateTime, DateTime)>> PartitionRangeProvider;

        /// <summary>
        /// True when the window and Bounds share some time. A window that meets Bounds only at an
        /// endpoint is rejected.
        /// </summary>
        internal bool OverlapsBounds(MassiveArchiveSecurityWindow window)
        {
            return window.FromUtc < Bounds.Item2
                && window.ToUtc > Bounds.Item1;
        }

        /// <summary>
        /// Returns the intersection of the window with Bounds. For example, a window of 09:00–17:00
        /// with Bounds of 10:00–12:00 gives 10:00–12:00. The result is meaningful only for windows
        /// that pass OverlapsBounds; otherwise its start can be later than its end.
        /// </summary>
        internal (DateTime, DateTime) ClipToBounds(MassiveArchiveSecurityWindow window)
        {
            return (
                window.FromUtc > Bounds.Item1 ? window.FromUtc : Bounds.Item1,
                window.ToUtc < Bounds.Item2 ? window.ToUtc : Bounds.Item2);
        }

        internal IEnumerable<(DateTime, DateTime)> GetPartitionRanges(
            CompactTradeArchive.CurrentPartition partition)
        {
            return CompactTradeArchive.GetEffectiveSelectionRanges(
                partition.Manifest,
                Bounds.Item1,
                Bounds.Item2);
        }
    }

    private sealed class QuoteLookup
    {
        public string SymbolKey;
        public CohortIndex RangeFilter;

        /// <summary>
        /// Matches an interval for SymbolKey in the dataset named by the day context's source key
        /// that overlaps the selected day's 24-hour span, with the same strict endpoint rule.
        /// </summary>
        internal bool OverlapsUnavailableInterval(MassiveProviderUnavailableInterval interval)
        {
            var day = RangeFilter.DayFilter.SelectedDay;

            return interval.Symbol == SymbolKey
                && interval.Dataset == RangeFilter.DayFilter.exportContext.sourceKey
                && interval.FromUtc < day.AddDays(1)
                && interval.ToUtc > day;
        }
    }

    private sealed class ArchivePartitionFilter
    {
        public MassiveMarketArchiveReceipt Receipt;
        public (DateTime, DateTime)[] Ranges;
        public string DirectoryPath;
        public CompactTradeArchive.CurrentPartition Partition;
        public QuoteLookup UnavailableFilter;

        /// <summary>
        /// A partition matches only if its manifest records the receipt's SHA-256 as its source,
        /// carries the day context's selection fingerprint, and every entry in Ranges has an
        /// exactly equal current selection range. All returns true for an empty Ranges, so then
        /// only the two equality checks decide.
        /// </summary>
        internal bool MatchesPartitionRanges(CompactTradeArchive.CurrentPartition partition)
        {
            var matcher = new CurrentSelectionMatcher();
            matcher.SourcePartition = partition;

            return matcher.SourcePartition.Manifest.SourceSha256 == Receipt.Sha256
                && matcher.SourcePartition.Manifest.SelectionFingerprint ==
                    UnavailableFilter.RangeFilter.DayFilter.exportContext.fingerprint
                && Ranges.All(matcher.HasCurrentSelectionOverlap);
        }

        /// <summary>
        /// Accepts entries whose key ends with ArchiveLayout.Kh() and whose resolved archive path
        /// sits directly in DirectoryPath. Files in a subdirectory resolve to a different directory
        /// name and fail.
        /// </summary>
        internal bool IsInDirectory(KeyValuePair<string, string> entry)
        {
            return entry.Key.EndsWith(ArchiveLayout.Kh(), StringComparison.Ordinal)
                && Path.GetDirectoryName(
                    UnavailableFilter.RangeFilter.DayFilter.exportContext.owner
                        .ResolveArchivePath(entry.Key)) == DirectoryPath;
        }

        /// <summary>
        /// Compares against the stored Partition field, which must be set before this is used as a
        /// predicate.
        /// </summary>
        internal bool MatchesSha256(CompactTradeArchive.CurrentPartition partition)
        {
            return partition.Sha256 == Partition.Sha256;
        }
    }

    private sealed class CurrentSelectionMatcher
    {
        public CompactTradeArchive.CurrentPartition SourcePartition;

        /// <summary>
        /// Requests the current selection ranges limited to the scope and requires one whose start
        /// and end equal the scope exactly. A range clipped shorter, or split into pieces, does not
        /// count.
        /// </summary>
        internal bool HasCurrentSelectionOverlap((DateTime, DateTime) scope)
        {
            var matcher = new ScopeMatcher();
            matcher.Scope = scope;

            return CompactTradeArchive.GetCurrentSelectionRanges(
                    SourcePartition.Manifest,
                    matcher.Scope.Item1,
                    matcher.Scope.Item2)
                .Any(matcher.MatchesScopeBounds);
        }
    }

    private sealed class ScopeMatcher
    {
        public (DateTime, DateTime) Scope;

        internal bool MatchesScopeBounds((DateTime, DateTime) covered)
        {
            return covered.Item1 == Scope.Item1
                && covered.Item2 == Scope.Item2;
        }
    }

    private sealed class SelectionRanges
    {
        public (DateTime, DateTime)[] Scopes;

        internal bool IsScopeUncovered((DateTime, DateTime) scope)
        {
            var matcher = new ScopeCoverageMatcher();
            matcher.Scope = scope;

            // A scope counts as covered only when a single entry contains it. A scope split across
            // two adjacent entries still counts as uncovered. When Scopes is empty, every scope
            // is uncovered.
            return !Scopes.Any(matcher.CoversScope);
        }
    }

    private sealed class ScopeCoverageMatcher
    {
        public (DateTime, DateTime) Scope;

        /// <summary>
        /// Containment is inclusive at both ends, so a range equal to the scope covers it.
        /// </summary>
        internal bool CoversScope((DateTime, DateTime) covered)
        {
            return covered.Item1 <= Scope.Item1
                && covered.Item2 >= Scope.Item2;
        }
    }

    private sealed class SecurityWindowMatcher
    {
        public string Label;
        public (DateTime, DateTime) Bounds;
        public Func<MassiveArchiveSecurityWindow, bool> WindowPredicate;

        /// <summary>
        /// When Label equals ArchiveLayout.bI(), a window must also have quote availability
        /// ArchiveLayout.bi(). For any other label, only the strict overlap with Bounds is tested,
        /// and WindowPredicate is not consulted here.
        /// </summary>
        internal bool MatchesWindow(MassiveArchiveSecurityWindow window)
        {
            if (Label == ArchiveLayout.bI()
                && window.QuoteAvailability != ArchiveLayout.bi())
            {
                return false;
            }

            return window.FromUtc < Bounds.Item2
                && window.ToUtc > Bounds.Item1;
        }
    }

    private sealed class ArchiveCache
    {
        public List<CompactTradeArchive.SelectionWindow> Windows;

        /// <summary>
        /// True when no cached window with the same security identity contains the given window
        /// inclusively. Overlapping alone is not enough to count as a match.
        /// </summary>
        internal bool HasNoMatchingWindow(CompactTradeArchive.SelectionWindow window)
        {
            var comparer = new SecurityWindowComparer();
            comparer.Window = window;

            return !Windows.Any(comparer.MatchesWindowRange);
        }
    }

    private sealed class SecurityWindowComparer
    {
        public CompactTradeArchive.SelectionWindow Window;

        internal bool MatchesWindowRange(CompactTradeArchive.SelectionWindow candidate)
        {
            return candidate.SecurityIdentity == Window.SecurityIdentity
                && candidate.StartUtc <= Window.StartUtc
                && candidate.EndUtc >= Window.EndUtc;
        }
    }

    private sealed partial class ArchiveRowBuilder
    {
        public long RowIndex;
        public string[] Values;

        /// <summary>
        /// Each call uses one ordinal: the current RowIndex goes into the row and the field then
        /// advances, so a reused builder numbers its rows in call order from its starting RowIndex.
        /// Values lists the keys in column order, and a missing key or null value becomes
        /// ArchiveLayout.DJ().
        /// </summary>
        internal CompactTradeArchive.Row BuildRow(Dictionary<string, string> values)
        {
            var lookup = new ValueLookup();
            lookup.Lookup = values;

            var ordinal = RowIndex;
            RowIndex = ordinal + 1;

            return new CompactTradeArchive.Row(
                ordinal,
                Values.Select(lookup.LookupOrDefault).ToArray());
        }
    }

    private sealed class ValueLookup
    {
        public Dictionary<string, string> Lookup;

        internal string LookupOrDefault(string key)
        {
            return Lookup.GetValueOrDefault(key)
                ?? ArchiveLayout.DJ();
        }
    }

    private sealed class ReceiptSerializer
    {
        public MassiveFilteredSourceReceipt Receipt;

        internal Task SerializeReceiptAsync(Stream stream, CancellationToken cancellationToken)
        {
            // Writes the receipt as JSON using the service's shared options. SerializeAsync does
            // not close the stream, so the caller keeps ownership of it.
            return JsonSerializer.SerializeAsync(
                stream,
                Receipt,
                MassiveDataService.jsonOptions,
                cancellationToken);
        }
    }

    private sealed class PageRequestContext
    {
        public Dictionary<string, StorageVolume> VolumeCache;
        public MassiveDataService Owner;
        public CancellationToken Token;

        /// <summary>
        /// Resolves each key through Owner.VolumeResolver at most once and stores the result in
        /// VolumeCache. Later calls with the same key return the cached volume instead of resolving
        /// again.
        /// </summary>
        internal StorageVolume GetOrOpenVolume(string key)
        {
            if (!VolumeCache.TryGetValue(key, out var volume))
            {
                VolumeCache[key] = volume = Owner.VolumeResolver(key);
            }

            return volume;
        }
    }

    private sealed partial class ArchiveReader
    {
        public MassiveArchiveCohort Cohort;
        public string SourceKey;
        public string Tag;
        public long? OptionalOffset;
        public long Offset;
        public PageRequestContext VolumeResolverState;
    }
}
