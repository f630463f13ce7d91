using WELVORO.Screener.Models;

namespace WELVORO.Api.Services.Screener;

public static partial class ScreenerRowOrderer
{
    /// <summary>An empty filter keeps every row; otherwise the symbol must contain it, ignoring case.</summary>
    private static bool MatchesFilter(ScreenerRowRuntime row, string filter) =>
        filter.Length == 0 || row.Symbol.Contains(filter, StringComparison.OrdinalIgnoreCase);

    private sealed class OrderingState
    {
        public Func<string, string, double?> CellValueLookup = null!;
        public IReadOnlyList<ScreenerSortKey> SortKeys = null!;
        public List<(ScreenerRowRuntime Row, int Index)> Entries = null!;
        public List<string> RowIds = null!;
        public bool HasSortKeys;

        /// <summary>
        /// Orders the entries by each sort key in turn; rows equal on every key keep their input
        /// order. Without sort keys the input order stands.
        /// </summary>
        public void ApplySort()
        {
            if (!HasSortKeys) return;
            Entries.Sort((a, b) =>
            {
                foreach (var key in SortKeys)
                {
                    var comparison = CompareByColumn(a, b, CellValueLookup, key.ColumnId, key.Ascending);
                    if (comparison != 0) return comparison;
                }
                return a.Index.CompareTo(b.Index);
            });
            RowIds = Entries.Select(static entry => entry.Row.RowId).ToList();
        }
    }
}
