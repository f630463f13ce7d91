using WELVORO.Screener.Models;

namespace WELVORO.Api.Services.Screener;

/// <summary>
/// Checks that a screener configuration refers only to what it defines: every column operand of
/// its criteria and alert conditions, and its sort column, must name one of its columns.
/// </summary>
public static class ScreenerConfigValidator
{
    /// <summary>Returns the first problem found, or null when the configuration is valid.</summary>
    public static string? Validate(ScreenerConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        var columnIds = config.Columns.Select(static column => column.Id).ToHashSet(StringComparer.Ordinal);
        var clauses = (config.Criteria?.Clauses ?? []).Concat(config.Alerts.Select(static alert => alert.Condition));
        foreach (var clause in clauses)
        {
            foreach (var operand in new[] { clause.Left, clause.Right })
            {
                if (!string.Equals(operand.Kind?.Trim(), CriteriaOperandKinds.LiveField, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(operand.Kind?.Trim(), CriteriaOperandKinds.ColumnRef, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (string.IsNullOrEmpty(operand.ColumnId) || !columnIds.Contains(operand.ColumnId))
                    return $"Criterion references unknown column '{operand.ColumnId}'.";
            }
        }
        if (config.Sort.ColumnId is { } sortColumn && sortColumn != ScreenerRowOrderer.SymbolColumnId && !columnIds.Contains(sortColumn))
            return $"Sort references unknown column '{sortColumn}'.";
        return null;
    }
}
