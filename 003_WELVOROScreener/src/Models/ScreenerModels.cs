using System.Collections.Generic;

namespace WELVORO.Screener.Models;

/// <summary>
/// A single value-side of a criteria predicate. Loosely typed (string + nullable
/// number) so the same shape can serialize to JSON cleanly.
/// </summary>
public sealed record CriteriaOperand
{
    /// <summary>"abs" | "column" | "indicator" | "constant"</summary>
    public required string Kind { get; init; }

    /// <summary><see cref="ScreenerColumns"/> id; used when <see cref="Kind"/> == "column"</summary>
    public string? ColumnId { get; init; }

    /// <summary>Numeric literal; used when <see cref="Kind"/> == "constant"</summary>
    public double? Constant { get; init; }

    /// <summary>Indicator type name ("RSI", "SMA", ...); used when Kind == "indicator"</summary>
    public string? IndicatorType { get; init; }

    /// <summary>Flat parameter map, e.g. {"period": 14}.</summary>
    public Dictionary<string, double> Parameters { get; init; } = new();

    /// <summary>Which value to read out of MultiOutput indicators; null selects the default output.</summary>
    public string? OutputKey { get; init; }
}

/// <summary>
/// One comparator predicate: <c>Left &lt;op&gt; Right</c>.
/// </summary>
public sealed record CriteriaClause
{
    /// <summary>
    /// The required members make object initializers and System.Text.Json deserialization fail when
    /// Left, Comparator or Right is missing.
    /// </summary>
    public required CriteriaOperand Left { get; init; }
    public required ScreenerComparator Comparator { get; init; }
    public required CriteriaOperand Right { get; init; }
}

/// <summary>
/// AND/OR combinator joining all clauses on a leaf. Mixed AND + OR inside one
/// leaf isn't representable here.
/// </summary>
public sealed record ScreenerCriteria
{
    /// <summary>
    /// Starts as an empty list rather than null when not set.
    /// </summary>
    public List<CriteriaClause> Clauses { get; init; } = new();
    /// <summary>
    /// When Combine is not set, including when JSON omits it, the clauses are joined with AND.
    /// </summary>
    public ScreenerCombine Combine { get; init; } = ScreenerCombine.And;
}
