using WELVORO.Screener.Models;

namespace WELVORO.Api.Services.Screener;

/// <summary>
/// Ordena las filas detalle de una tabla de screener según el filtro por
/// símbolo y los criterios de ordenación vigentes.
/// </summary>
public static partial class ScreenerRowOrderer
{
    /// <summary>
    /// Pseudo-id reservado para ordenar por símbolo cuando el motor de screener
    /// se ordena por la columna interna.
    /// </summary>
    public const string SymbolColumnId = "__symbol__";

    /// <summary>
    /// Devuelve los identificadores de fila ordenados según el filtro y los
    /// criterios vigentes.
    /// </summary>
    /// <param name="rows">Filas detalle a ordenar.</param>
    /// <param name="filter">Filtro libre por símbolo.</param>
    /// <param name="sortKeys">Claves de ordenación primaria/secundaria.</param>
    /// <param name="cellValueLookup">Resolución de valor numérico por celda.</param>
    /// <returns>Identificadores de fila en orden final y filtradas.</returns>
    public static List<string> Order(
        IReadOnlyList<ScreenerRowRuntime> rows,
        Func<string, string, double?> cellValueLookup,
        IReadOnlyList<ScreenerSortKey> sortKeys,
        string filter)
    {
        var state = new OrderingState();
        state.CellValueLookup = cellValueLookup;
        state.SortKeys = sortKeys;

        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(cellValueLookup);
        ArgumentNullException.ThrowIfNull(sortKeys);

        state.Entries = new List<(ScreenerRowRuntime Row, int Index)>();

        // A null or whitespace-only filter becomes empty. Other filters are trimmed, so " EUR " is
        // compared as "EUR".
        var normalizedFilter = string.IsNullOrWhiteSpace(filter)
            ? string.Empty
            : filter.Trim();

        state.HasSortKeys = state.SortKeys.Count > 0;
        state.RowIds = new List<string>(rows.Count);

        // Only detail rows are kept. Index is the position in rows, counting the skipped rows too.
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            if (row.Kind != ScreenerRowKind.Data)
            {
                continue;
            }

            if (!MatchesFilter(row, normalizedFilter))
            {
                continue;
            }

            state.Entries.Add((row, i));
            // Entries and RowIds are appended together, so position k in each refers to the same
            // row.
            state.RowIds.Add(row.RowId);
        }

        state.ApplySort();
        return state.RowIds;
    }

    static int CompareByColumn(
        (ScreenerRowRuntime Row, int Index) a,
        (ScreenerRowRuntime Row, int Index) b,
        Func<string, string, double?> cellValueLookup,
        string columnId,
        bool ascending)
    {
        // The symbol pseudo-column does not go through cellValueLookup. It compares the row
        // symbols ordinally, ignoring case.
        if (columnId == ScreenerRowOrderer.SymbolColumnId)
        {
            var stringComparison = StringComparer.OrdinalIgnoreCase.Compare(
                a.Row.Symbol,
                b.Row.Symbol);

            if (!ascending)
            {
                return -stringComparison;
            }

            return stringComparison;
        }

        var aValue = cellValueLookup(a.Row.RowId, columnId);
        var bValue = cellValueLookup(b.Row.RowId, columnId);

        // These checks run before the direction is applied, so rows without a value sort last in
        // both ascending and descending order.
        if (!aValue.HasValue && !bValue.HasValue)
        {
            return 0;
        }

        if (!aValue.HasValue)
        {
            return 1;
        }

        if (!bValue.HasValue)
        {
            return -1;
        }

        // double.CompareTo places NaN before every number, so NaN values come first when ascending
        // and last when descending.
        var comparison = aValue.Value.CompareTo(bValue.Value);
        if (!ascending)
        {
            return -comparison;
        }

        return comparison;
    }
}
