/*
 * Keeps the session's tracked rows in order under syncRoot: it reorders and regroups rows, removes
 * rows with their cached cells, returns snapshots of the rows, appends text rows, and recomputes
 * one row's sparkline or cell. ApplyRowLayout rebuilds rowSpecs from the caller's list and can
 * then renumber groupSpecs. RemoveRows clears a row from rowStates, rowSpecs and cellValues
 * together. EvaluateCell writes its result to both the row state and the shared cellValues map,
 * then checks the criteria again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WELVORO.Core.Models;
using WELVORO.Screener.Models;
using App.ScreenerRows;

namespace WELVORO.Screener;

public sealed partial class ScreenerSession
{
    /// Applies a new row order and group membership to the rows already being tracked. Rows that
    /// are not tracked are ignored; tracked rows that are not listed keep their place after the
    /// listed ones. When a group order is given, the groups are renumbered by it.
    /// Returns whether any row or group changed.
    public bool ApplyRowLayout(IReadOnlyList<(string Uid, string GroupId)> rows,
        IReadOnlyList<string>? groupOrder = null)
    {
      ArgumentNullException.ThrowIfNull(rows);
      lock (syncRoot)
      {
        var groupIds = new HashSet<string>(groupSpecs.Select(g => g.GroupId), StringComparer.Ordinal);
        var existing = rowSpecs.ToDictionary(s => s.RowId, StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var rebuilt = new List<ScreenerRowSpec>(rowSpecs.Count);

        foreach (var (uid, groupId) in rows)
        {
          if (uid is null) continue;
          if (!existing.TryGetValue(uid, out var old)) continue;  // not tracked
          // When a uid appears more than once, only its first occurrence sets the row's position
          // and group.
          if (!seen.Add(uid)) continue;
          // A group id that is empty or missing from groupSpecs leaves the row ungrouped. For
          // example, ("r1","g9") with no group g9 gives GroupId null.
          var target = !string.IsNullOrEmpty(groupId) && groupIds.Contains(groupId) ? groupId : null;
          if (!string.Equals(old.GroupId, target, StringComparison.Ordinal))
            old = old with { GroupId = target };
          rebuilt.Add(old);
        }

        var changed = false;
        foreach (var spec in rowSpecs)
          if (!seen.Contains(spec.RowId)) rebuilt.Add(spec);

        // Each tracked row is added once, so rebuilt is as long as rowSpecs. A reference mismatch
        // marks both a moved row and a regrouped row. For example, rows [b,a] over stored [a,b]
        // differ at both indices.
        for (var i = 0; i < rebuilt.Count; i++)
        {
          if (ReferenceEquals(rebuilt[i], rowSpecs[i])) continue;
          changed = true;
          // The row state gets the new spec so it does not keep the old group.
          if (rowStates.TryGetValue(rebuilt[i].RowId, out var state))
            state.Spec = rebuilt[i];
        }

        if (changed)
        {
          rowSpecs.Clear();
          rowSpecs.AddRange(rebuilt);
        }

        if (groupOrder != null && groupOrder.Count > 0)
        {
          var rank = new Dictionary<string, int>(StringComparer.Ordinal);
          // TryAdd keeps the first position of a group id that is listed twice.
          for (int i = 0; i < groupOrder.Count; i++) _ = rank.TryAdd(groupOrder[i], i);
          // Groups not in groupOrder get rank groupOrder.Count, so they sort after all ranked
          // groups. For example, groupOrder [g2] over g1 (Order 0) and g2 (Order 1) gives g2 Order
          // 0 and g1 Order 1.
          var sorted = groupSpecs
            .OrderBy(g => rank.TryGetValue(g.GroupId, out int r) ? r : groupOrder.Count)
            .ThenBy(g => g.Order).ToList();   // unranked keep their stored relative order
          for (var i = 0; i < sorted.Count; i++)
          {
            if (sorted[i].Order == i) continue;
            var index = groupSpecs.FindIndex(g => string.Equals(g.GroupId, sorted[i].GroupId, StringComparison.Ordinal));
            groupSpecs[index] = sorted[i] with { Order = i };
            changed = true;
          }
        }

        return changed;
      }
    }

    /// Incremental removal: returns the removed instance ids that were actually tracked.
    public IReadOnlyList<string> RemoveRows(IEnumerable<string> rowIds)
    {
      ArgumentNullException.ThrowIfNull(rowIds);
      lock (syncRoot)
      {
        var removed = new List<string>();
        foreach (var id in rowIds)
          if (id != null && rowStates.Remove(id)) removed.Add(id);
        // If no id was tracked, rowSpecs and cellValues are left as they are.
        if (removed.Count == 0) return removed;
        var set = new HashSet<string>(removed, StringComparer.Ordinal);
        rowSpecs.RemoveAll(s => set.Contains(s.RowId));
        // The keys are copied to a list first because the dictionary cannot change while it is
        // being enumerated.
        foreach (var k in cellValues.Keys.Where(k => set.Contains(k.Item1)).ToList()) cellValues.Remove(k);
        return removed;
      }
    }

    public IReadOnlyList<ScreenerRowSpec> CurrentRows
    {
      // Returns a copy, so later changes to rowSpecs do not reach the caller.
      get { lock (syncRoot) return Array.AsReadOnly(rowSpecs.ToArray()); }
    }

    public bool AddTextRow(ScreenerTextRowSpec textRow)
    {
      ArgumentNullException.ThrowIfNull(textRow);
      lock (syncRoot)
      {
        // A duplicate id is rejected. The caller's Order is replaced with one past the highest, so
        // orders 0 and 3 give 4.
        if (TextRows.Any(s => s.Id == textRow.Id)) return false;
        int nextOrder = TextRows.Count == 0 ? 0 : TextRows.Max(s => s.Order) + 1;
        TextRows.Add(textRow with { Order = nextOrder });
        return true;
      }
    }

    private void UpdateSparkline(ScreenerRowState state, ScreenerColumnSpec column)
    {
      // For a Continuous symbol, the buffer and sequence are reset before the overload runs. For
      // other symbols, RecentBars is used only when the resolved sparkline timeframe equals the
      // row's timeframe; otherwise the fill gets an empty list.
      if (state.Symbol.Market == Market.Continuous)
      {
        state.EnsureMassiveColumnTracking(column);
        state.Sparklines[column.Id] = new ScreenerSparklineBuffer(GetSparklineHistoryLength(column));
        state.SparklineSequences[column.Id] = 0L;
        UpdateSparkline(state, column, true);
        return;
      }

      IReadOnlyList<Bar> source = ResolveSparklineTimeframe(column, state.EffectiveTimeframe) == state.EffectiveTimeframe ? state.RecentBars : new List<Bar>();
      FillSparkline(state, column, source);
    }

    private void EvaluateCell(ScreenerRowState state, ScreenerColumnSpec column)
    {
      // Builds values for every column, not only this one, and stores them as the row's Current.
      var value = RowValues.Build(columnSpecs, state.Quote, state.Engine, state.GetColumnBars, null);
      state.Current = value;
      var cell = BuildCell(state, column, true, SparklineAdvance.None, null);
      if (cell is null) return;
      string? color = null;
      // This loop runs at most once. A cell rule's color wins, and the row color is used only when
      // no cell rule matches.
      while (conditionalFormatter.HasRules)
      {
        if ((color = conditionalFormatter.ResolveCellColor(column.Id, value, state.Previous)) is not null) break;
        color = conditionalFormatter.ResolveRowColor(value, state.Previous);
        break;
      }
      // The flash is cleared so a recomputed cell shows no change direction.
      var adjusted = cell with { Flash = ScreenerFlashDirection.None, FormatColor = color };
      state.Cells[column.Id] = adjusted;
      cellValues[(state.Spec.RowId, column.Id)] = adjusted;
      state.Passed = ScreenerCriteriaEvaluator.EvaluateCriteria(criteria, value, state.Previous);
    }
}
