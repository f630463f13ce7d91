/*
 * Loads sparkline history for one screener column on one row and folds it into the row state. It
 * also holds small predicate objects that match columns, groups, rows and text rows by ordinal id,
 * and a bar fetch helper. LoadSparklineAsync reads a snapshot under Session.syncRoot, fetches bars
 * outside the lock, then takes the lock again. It applies the bars only if the column is still
 * configured and the row state is still the one registered for its row id. If the quote moved
 * during the fetch, it appends the newer value and re-evaluates the cell.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.Models;
using WELVORO.Screener.Data;
using WELVORO.Screener.Models;
using Timer = System.Timers.Timer;

namespace WELVORO.Screener;

public sealed partial class ScreenerSession
{
    private sealed partial class RefreshContext
    {
        /// <summary>
        /// All three fields must be assigned before LoadSparklineAsync runs; nothing here checks
        /// them for null.
        /// </summary>
        internal ScreenerSession Session = null!;
        internal ScreenerColumnSpec Column = null!;
        internal IScreenerDataSource DataSource = null!;

        internal async ValueTask LoadSparklineAsync(ScreenerRowState state, CancellationToken cancellationToken)
        {
            Timeframe timeframe = ResolveSparklineTimeframe(Column, state.EffectiveTimeframe);
            int historyLength = GetSparklineHistoryLength(Column);
            DateTime? lastUpdate;
            double? lastValue;
            lock (Session.syncRoot)
            {
                if (!Session.columnSpecs.Contains(Column))
                {
                    return;
                }

                // On the row's own timeframe, enough recent bars already cover the history, so no
                // fetch is needed.
                if (timeframe == state.EffectiveTimeframe && state.RecentBars.Count >= historyLength)
                {
                    return;
                }

                // These snapshot values let the code tell after the await whether the quote
                // changed while bars were loading.
                lastUpdate = state.Quote.LastPriceUpdateUtc;
                lastValue = ExtractQuoteValue(state, Column, true);
            }

            // The fetch runs outside the lock so other session work is not blocked during I/O.
            IReadOnlyList<Bar> bars = await FetchBarsAsync(DataSource, state.Symbol, timeframe, historyLength, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            lock (Session.syncRoot)
            {
                if (!Session.columnSpecs.Contains(Column))
                {
                    return;
                }

                // The row may have been removed or replaced by a new state object during the
                // fetch; writing into a stale instance would be lost.
                if (!Session.rowStates.TryGetValue(state.Spec.RowId, out ScreenerRowState current) || !ReferenceEquals(current, state))
                {
                    return;
                }

                // For index symbols, the bars go straight to the column without the merge and
                // live-value append below.
                if (state.Symbol.Market == Market.Indices)
                {
                    Session.ApplyColumnBars(state, Column, bars);
                    Session.EvaluateCell(state, Column);
                    return;
                }

                if (timeframe == state.EffectiveTimeframe)
                {
                    // Recent bars come after the fetched ones, so on a duplicate timestamp the
                    // recent bar wins. Example with historyLength 3: fetched 10:00, 10:01, 10:02
                    // and recent 10:02, 10:03 give 10:01, 10:02 (recent), 10:03.
                    bars = bars.Concat(state.RecentBars).GroupBy((Bar b) => b.Timestamp).Select((IGrouping<DateTime, Bar> group) => group.Last())
                        .OrderBy((Bar b) => b.Timestamp)
                        .TakeLast(historyLength)
                        .ToArray();
                }

                double? currentValue = ExtractQuoteValue(state, Column, true);
                bool changed = state.Quote.LastPriceUpdateUtc != lastUpdate || currentValue != lastValue;
                long sequence = state.SparklineSequences.GetValueOrDefault(Column.Id);
                DateTime bucket = state.SparklineBuckets.GetValueOrDefault(Column.Id);
                FillSparkline(state, Column, bars);
                // This restores the sequence read before the refill, so the counter survives
                // whatever FillSparkline leaves there.
                state.SparklineSequences[Column.Id] = sequence;
                if (changed && currentValue.HasValue)
                {
                    AdvanceOutcome outcome = AdvanceSparkline(state, Column, state.Sparklines[Column.Id], currentValue.Value, SparklineAdvance.Append, state.Quote.LastPriceUpdateUtc);
                    // The sequence only advances when the append opened a new time bucket rather
                    // than updating the current one.
                    if (outcome.Appended && state.SparklineBuckets[Column.Id] != bucket)
                    {
                        state.SparklineSequences[Column.Id]++;
                    }
                }

                Session.EvaluateCell(state, Column);
            }
        }
    }

    /// <summary>
    /// The holder classes below capture a value that their instance method compares against, all
    /// using ordinal, case-sensitive comparison.
    /// </summary>
    private sealed class ColumnIdMatcher
    {
        public string ColumnId;

        internal bool MatchesColumn(ScreenerColumnSpec column)
        {
            return string.Equals(column.Id, ColumnId, StringComparison.Ordinal);
        }
    }

    private sealed class GroupAddRequest
    {
        public ScreenerGroupSpec Group;

        internal bool MatchesGroup(ScreenerGroupSpec group)
        {
            return string.Equals(group.GroupId, Group.GroupId, StringComparison.Ordinal);
        }
    }

    private sealed class GroupOrderLookup
    {
        public Dictionary<string, int> GroupIndexes;

        public List<ScreenerGroupSpec> Groups;

        /// <summary>
        /// Groups missing from GroupIndexes return int.MaxValue, so they sort after every known
        /// group.
        /// </summary>
        internal int GetGroupIndex(ScreenerGroupSpec group)
        {
            if (!GroupIndexes.TryGetValue(group.GroupId, out var value))
            {
                return int.MaxValue;
            }

            return value;
        }
    }

    private sealed class GroupAtIndexMatcher
    {
        public int GroupIndex;

        public GroupOrderLookup GroupLookup;

        /// <summary>
        /// GroupIndex must be a valid position in GroupLookup.Groups, or the indexer throws.
        /// </summary>
        internal bool MatchesGroupAtIndex(ScreenerGroupSpec group)
        {
            return string.Equals(group.GroupId, GroupLookup.Groups[GroupIndex].GroupId, StringComparison.Ordinal);
        }
    }

    private sealed class RemovalContext
    {
        public HashSet<string> RowIds;

        public Func<(string, string), bool> PairFilter;

        internal bool ContainsRow(ScreenerRowSpec row)
        {
            return RowIds.Contains(row.RowId);
        }

        /// <summary>
        /// Only the first element of the pair is checked against the row ids.
        /// </summary>
        internal bool ContainsPairKey((string, string) pair)
        {
            return RowIds.Contains(pair.Item1);
        }
    }

    private sealed class TextRowContext
    {
        public ScreenerTextRowSpec TextRow;

        internal bool MatchesTextRowId(ScreenerTextRowSpec textRow)
        {
            return string.Equals(textRow.Id, TextRow.Id, StringComparison.Ordinal);
        }
    }

    private sealed class GroupRowFilter
    {
        public ScreenerGroupSpec Group;

        public Func<ScreenerTextRowSpec, bool> TextRowFilter;

        public Func<ScreenerRowSpec, bool> RowFilter;

        public Func<ScreenerRowSpec, bool> OtherRowFilter;

        /// <summary>
        /// Every matcher in this class compares a GroupId with Group.GroupId in the same way.
        /// </summary>
        internal bool MatchesRowGroup(ScreenerRowSpec row)
        {
            return string.Equals(row.GroupId, Group.GroupId, StringComparison.Ordinal);
        }

        internal bool MatchesTextRowGroup(ScreenerTextRowSpec textRow)
        {
            return string.Equals(textRow.GroupId, Group.GroupId, StringComparison.Ordinal);
        }

        internal bool TextRowInGroup(ScreenerTextRowSpec textRow)
        {
            return string.Equals(textRow.GroupId, Group.GroupId, StringComparison.Ordinal);
        }

        internal bool RowInGroup(ScreenerRowSpec row)
        {
            return string.Equals(row.GroupId, Group.GroupId, StringComparison.Ordinal);
        }

        internal bool RowBelongsToGroup(ScreenerRowSpec row)
        {
            return string.Equals(row.GroupId, Group.GroupId, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Widens the request in steps of barCount ×1, ×8 and ×64, capped at 20000. It stops once at
    /// least two bars arrive or the cap is reached. For barCount 500, the requests are 500, 4000
    /// and then 20000, since 32000 exceeds the cap.
    /// </summary>
    private static async Task<IReadOnlyList<Bar>> FetchBarsAsync(IScreenerDataSource dataSource, Symbol targetSymbol, Timeframe targetTimeframe, int barCount, CancellationToken cancel)
    {
        IReadOnlyList<Bar> bars = Array.Empty<Bar>();
        int[] batchSizes = new int[3] { 1, 8, 64 };
        for (int batchIndex = 0; batchIndex < batchSizes.Length; batchIndex++)
        {
            int multiplier = batchSizes[batchIndex];
            // The multiplication is done in long so a large barCount cannot overflow before the
            // cap applies.
            int fetchCount = (int)Math.Min((long)barCount * (long)multiplier, 20000L);
            bars = await LoadBarsAsync(dataSource, targetSymbol, targetTimeframe, fetchCount, cancel).ConfigureAwait(continueOnCapturedContext: false);
            if (bars.Count >= 2)
            {
                break;
            }

            if (fetchCount >= 20000)
            {
                break;
            }
        }

        // This keeps only the newest barCount bars. A shorter result, including an empty one, is
        // returned unchanged.
        return (bars.Count <= barCount) ? bars : bars.Skip(bars.Count - barCount).ToArray();
    }
}
