namespace WELVORO.Screener;

using System;
using WELVORO.Screener.Models;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Resolves cell and row background colors from a set of
/// <see cref="ConditionalFormatRule"/>s. Only enabled rules are considered, in
/// declaration order. For cells the first matching rule wins; for rows every
/// matching rule is evaluated and a later rule's background overrides an earlier
/// one. Safe for concurrent reads once constructed, since it holds no mutable
/// state.
/// </summary>
public sealed class ScreenerConditionalFormatter
{
    private readonly IReadOnlyList<ConditionalFormatRule> _rules;

    /// <param name="rules">
    /// The configured rules, in priority order. <c>null</c> or empty yields a
    /// formatter that never colors anything.
    /// </param>
    public ScreenerConditionalFormatter(IReadOnlyList<ConditionalFormatRule>? rules)
    {
        // Enabled rules are filtered once into a new collection, so later changes to the caller's
        // list are not seen.
        _rules = rules != null
            ? [.. rules.Where(r => r.Enabled)]
            : Array.Empty<ConditionalFormatRule>();
    }

    /// <summary>True when there is at least one enabled rule to evaluate.</summary>
    public bool HasRules => _rules.Count > 0;

    /// <summary>
    /// Returns the background (<c>#RRGGBB</c>) for a single cell, or <c>null</c> if
    /// no <see cref="ConditionalFormatScope.Cell"/> rule applies to that column.
    /// </summary>
    /// <param name="columnId">The column whose cell is being colored.</param>
    /// <param name="current">The row's current-bar values.</param>
    /// <param name="previous">The row's prior-bar values, or <c>null</c>.</param>
    public string? ResolveCellColor(
        string columnId, IScreenerRowValues current, IScreenerRowValues? previous)
    {
        ArgumentNullException.ThrowIfNull(columnId);
        ArgumentNullException.ThrowIfNull(current);
        if (_rules.Count == 0) return null;

        string? color = null;
        foreach (var rule in _rules)
        {
            if (rule.Scope != ConditionalFormatScope.Cell) continue;
            // A rule with no ColumnId falls back to the columnId being colored, so it applies to
            // every column, and ruleColumnId always equals columnId there.
            string? savedColumnId = rule.ColumnId ?? columnId;
            if (!string.Equals(savedColumnId, columnId, StringComparison.Ordinal)) continue;

            var resolved = ResolveRuleColor(
                rule, savedColumnId, columnId, current, previous);
            // A null result means the rule did not apply: its condition failed, its value was
            // missing or it had no Background. Later rules still get a chance.
            if (resolved != null)
            {
                color = resolved;
                break;
            }
        }

        return color;
    }

    /// <summary>
    /// Returns the background (<c>#RRGGBB</c>) for an entire row, or <c>null</c> if
    /// no <see cref="ConditionalFormatScope.Row"/> rule applies. Heatmap rules are
    /// cell-only by definition (a heatmap over a single value belongs in a
    /// "Cell"/"Col" scope, not an "Entire Row"), so they are skipped here.
    /// </summary>
    public string? ResolveRowColor(IScreenerRowValues current, IScreenerRowValues? previous)
    {
        ArgumentNullException.ThrowIfNull(current);
        if (_rules.Count == 0) return null;

        string? color = null;
        foreach (var rule in _rules)
        {
            if (rule.Scope != ConditionalFormatScope.Row) continue;
            // Only Solid rules color rows; Heatmap and any other kinds are skipped.
            if (rule.Kind != ScreenerCellFormatKind.Solid) continue;
            if (rule.Condition == null) continue;
            if (!ScreenerCriteriaEvaluator.Evaluate(rule.Condition, current, previous)) continue;

            // A matching rule with no Background leaves the earlier color in place instead of
            // clearing it.
            color = rule.Background ?? color;
        }

        return color;
    }

    private static string? ResolveRuleColor(
        ConditionalFormatRule rule,
        string ruleColumnId,
        string columnId,
        IScreenerRowValues current,
        IScreenerRowValues? previous)
    {
        if (rule.Kind == ScreenerCellFormatKind.Heatmap)
        {
            var v = current.GetColumnValue(ruleColumnId);
            if (v == null) return null;
            // A missing bound counts as 0, so with both missing min equals max and every value
            // maps to the middle color.
            return Heatmap((double)v.Value,
                           rule.HeatmapMin ?? 0, rule.HeatmapMax ?? 0,
                           rule.ColorblindSafe);
        }

        if (rule.Condition == null) return null;

        return ScreenerCriteriaEvaluator.Evaluate(rule.Condition, current, previous)
            ? rule.Background
            : null;
    }

    /// <summary>
    /// Computes a <c>#RRGGBB</c> heatmap color: a red→yellow→green diverging
    /// gradient by default, or a more separable orange→neutral→blue diverging
    /// palette when <paramref name="colorblindSafe"/> is set. Values at the midpoint
    /// of [<paramref name="min"/>, <paramref name="max"/>] resolve to the palette's
    /// middle color rather than a raw mix of its end colors.
    /// </summary>
    public static string Heatmap(double value, double min, double max, bool colorblindSafe)
    {
        // An empty or inverted range maps to 0.5, the middle color, instead of dividing by zero.
        // For example, min 0, max 200 and value 50 give t 0.25, which is halfway from low to mid.
        // In the default palette that is #EB9873.
        double t = max > min
            ? Math.Clamp((value - min) / (max - min), 0.0, 1.0)
            : 0.5;

        (int R, int G, int B) low, mid, high;
        if (colorblindSafe)
        {
            // Orange → neutral → blue: avoids a red/green pair that
            // is indistinguishable under deuteranopia/protanopia.
            low = (230, 106, 0);   // orange
            mid = (247, 247, 247); // neutral
            high = (44, 123, 182); // blue
        }
        else
        {
            low = (215, 48, 39);    // red
            mid = (255, 255, 191);  // pale yellow
            high = (26, 152, 80);   // green
        }

        (int R, int G, int B) c = t <= 0.5
            ? Lerp(low, mid, t / 0.5)
            : Lerp(mid, high, (t - 0.5) / 0.5);

        // Each component stays within 0–255 because it is interpolated between in-range endpoints,
        // so X2 always gives two hex digits.
        return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    }

    private static (int R, int G, int B) Lerp(
        (int R, int G, int B) a, (int R, int G, int B) b, double amount)
    {
        amount = Math.Clamp(amount, 0.0, 1.0);
        return (
            (int)Math.Round(a.R + (b.R - a.R) * amount),
            (int)Math.Round(a.G + (b.G - a.G) * amount),
            (int)Math.Round(a.B + (b.B - a.B) * amount));
    }
}
