/*
 * Turns the session's group, text-row, data-row and column specs into display snapshots of rows,
 * cells and sparklines. It also drains the cells that changed since the last drain. Each public
 * method takes the shared lock and builds fresh lists, so callers never walk live collections.
 * BuildRows fixes the order of the rows, while the cell builders follow the order of the column
 * specs.
 */
using WELVORO.Screener.Models;

namespace WELVORO.Screener;

/// <summary>Mutable runtime state behind one WELVORO Screener tab. Methods are synchronized for the plugin's concurrent UI/stream mutation lanes.</summary>
public sealed partial class ScreenerSession
{
    public IReadOnlyList<ScreenerRowRuntime> BuildRows()
    {
        lock (syncRoot)
        {
            var result = new List<ScreenerRowRuntime>();
            var emittedRowIds = new HashSet<string>(StringComparer.Ordinal);
            var orderedGroups = groupSpecs.OrderBy(group => group.Order).ToList();
            var emptyGroups = new List<ScreenerGroupSpec>();

            // Groups with neither data rows nor text rows are held back so they come after all
            // populated content.
            foreach (var group in orderedGroups)
            {
                var groupHasRows = rowSpecs.Any(row => row.GroupId == group.GroupId);
                var groupHasText = TextRows.Any(row => row.GroupId == group.GroupId);
                if (!groupHasRows && !groupHasText)
                {
                    emptyGroups.Add(group);
                    continue;
                }
                result.Add(CreateGroupRow(group));
                // A collapsed group shows only its header. Its row ids are still marked as emitted
                // so they cannot show up again later among the ungrouped rows.
                if (group.Collapsed)
                {
                    foreach (var rowId in rowSpecs.Where(row => row.GroupId == group.GroupId).Select(row => row.RowId))
                        emittedRowIds.Add(rowId);
                    continue;
                }

                foreach (var textRow in TextRows.Where(row => row.GroupId == group.GroupId).OrderBy(row => row.Order))
                    result.Add(CreateTextRow(textRow));
                foreach (var row in rowSpecs.Where(row => row.GroupId == group.GroupId))
                {
                    // The indexer throws if a row spec has no matching runtime state, so every
                    // spec must have one.
                    result.Add(CreateDataRow(rowStates[row.RowId]));
                    emittedRowIds.Add(row.RowId);
                }
            }

            // Only a null GroupId counts as ungrouped here, while the data-row pass below also
            // accepts an empty string.
            foreach (var textRow in TextRows.Where(row => row.GroupId is null).OrderBy(row => row.Order))
                result.Add(CreateTextRow(textRow));

            foreach (var row in rowSpecs)
            {
                if (emittedRowIds.Contains(row.RowId) || !string.IsNullOrEmpty(row.GroupId))
                    continue;
                result.Add(CreateDataRow(rowStates[row.RowId]));
            }

            foreach (var group in emptyGroups)
                result.Add(CreateGroupRow(group));

            return result;
        }
    }

    /// <summary>
    /// The header row reuses the group id as its row id and leaves symbol, market and timeframe
    /// empty.
    /// </summary>
    private static ScreenerRowRuntime CreateGroupRow(ScreenerGroupSpec group) => new()
    {
        RowId = group.GroupId,
        Symbol = string.Empty,
        Market = string.Empty,
        Timeframe = string.Empty,
        Kind = ScreenerRowKind.Group,
        GroupId = group.GroupId,
        Title = group.Title,
        Collapsed = group.Collapsed
    };

    public IReadOnlyList<ScreenerCellValue> BuildAllCells()
    {
        lock (syncRoot)
        {
            // The capacity assumes one cell per row and column; Math.Max keeps it above zero when
            // no columns exist.
            var result = new List<ScreenerCellValue>(rowStates.Count * Math.Max(1, columnSpecs.Count));
            foreach (var state in rowStates.Values)
            {
                foreach (var column in columnSpecs)
                {
                    // Cells follow the order of the column specs. Columns without a value, and
                    // values whose column has no spec, are skipped.
                    if (state.Cells.TryGetValue(column.Id, out var value)) result.Add(value);
                }
            }
            return result;
        }
    }

    public IReadOnlyList<ScreenerCellValue> BuildRowCells(string rowId)
    {
        if (string.IsNullOrWhiteSpace(rowId)) return [];
        lock (syncRoot)
        {
            // A blank id, an unknown row or a row with no cells all give an empty list.
            if (!rowStates.TryGetValue(rowId, out var state) || state.Cells.Count == 0)
                return [];
            var values = new List<ScreenerCellValue>(Math.Min(state.Cells.Count, columnSpecs.Count));
            foreach (var column in columnSpecs)
            {
                if (state.Cells.TryGetValue(column.Id, out var value)) values.Add(value);
            }
            return values;
        }
    }

    public IReadOnlyList<ScreenerSparklineSnapshot> BuildSparklines()
    {
        lock (syncRoot)
        {
            var result = new List<ScreenerSparklineSnapshot>();
            foreach (var state in rowStates.Values)
            {
                foreach (var (columnId, buffer) in state.Sparklines)
                {
                    // Empty buffers produce no snapshot, so a row with three buffers and one empty
                    // gives two entries.
                    if (buffer.IsEmpty) continue;
                    result.Add(new ScreenerSparklineSnapshot
                    {
                        RowId = state.Spec.RowId,
                        ColumnId = columnId,
                        Points = buffer.Snapshot().ToList()
                    });
                }
            }
            return result;
        }
    }

    public IReadOnlyList<ScreenerCellValue> DrainDirtyCells()
    {
        lock (syncRoot)
        {
            if (cellValues.Count == 0) return [];
            var deltas = new List<ScreenerCellValue>(cellValues.Count);
            foreach (var ((rowId, columnId), value) in cellValues)
            {
                var state = rowStates[rowId];
                // Remove both tests for and clears a pending reset. A flagged column sends its
                // full history with append off, and later drains send plain appends. The row must
                // also have a sparkline buffer for that column.
                deltas.Add(state.MassiveSparklineResets.Remove(columnId)
                    ? value with { SparklineHistory = state.Sparklines[columnId].Snapshot(), SparklineAppend = false }
                    : value);
            }
            // Clearing after the copy means each change is handed out once.
            cellValues.Clear();
            return deltas;
        }
    }
}
