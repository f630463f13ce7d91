/*
 * Decides whether a screener row meets a set of numeric comparison clauses. EvaluateCriteria
 * combines clause results, and stops at the first clause that settles the outcome. Evaluate
 * resolves each clause's two operands against the current row through ResolveOperand and applies
 * the comparator. The two crossing comparators also read the previous row's values through
 * Crosses. An operand that cannot be resolved becomes null, and a null operand makes the clause
 * false under every comparator.
 */
using WELVORO.Screener.Models;

namespace WELVORO.Screener;

/// <summary>
/// Pure, host-agnostic evaluator for screener criteria. Works against the
/// <see cref="IScreenerRowValues"/> abstraction.
/// </summary>
public static class ScreenerCriteriaEvaluator
{
    /// <summary>Resolve an operand against a row's value snapshot.</summary>
    public static decimal? ResolveOperand(CriteriaOperand op, IScreenerRowValues values)
    {
        ArgumentNullException.ThrowIfNull(values);

        if (op is null)
        {
            return null;
        }

        // Kind is trimmed and lowercased before matching, and null is treated as empty; kinds that
        // match no case fall to default and resolve to null.
        switch ((op.Kind ?? string.Empty).Trim().ToLowerInvariant())
        {
            case CriteriaOperandKinds.LiveField:
                // A missing column id resolves to null without querying the row.
                return string.IsNullOrEmpty(op.ColumnId)
                    ? null
                    : values.GetColumnValue(op.ColumnId);
            case CriteriaOperandKinds.CachedIndicator:
                if (string.IsNullOrEmpty(op.IndicatorType))
                {
                    return null;
                }
                return values.GetIndicatorValue(op.IndicatorType, op.Parameters, op.OutputKey);
            case CriteriaOperandKinds.Constant:
                return op.Constant is null ? null : (decimal?)op.Constant.Value;
            default:
                return null;
        }
    }

    /// <summary>Evaluate a single clause against the supplied row values.</summary>
    public static bool Evaluate(
        CriteriaClause clause,
        IScreenerRowValues current,
        IScreenerRowValues? previous)
    {
        ArgumentNullException.ThrowIfNull(current);

        if (clause is null)
        {
            return false;
        }

        // Both operands are resolved here even for crossing comparators, which resolve them again
        // inside Crosses.
        decimal? left = ResolveOperand(clause.Left, current);
        decimal? right = ResolveOperand(clause.Right, current);

        switch (clause.Comparator)
        {
            case ScreenerComparator.GreaterThan:
                return left is decimal l1 && right is decimal r1 && l1 > r1;
            case ScreenerComparator.GreaterOrEqual:
                return left is decimal l2 && right is decimal r2 && l2 >= r2;
            case ScreenerComparator.LessThan:
                return left is decimal l3 && right is decimal r3 && l3 < r3;
            case ScreenerComparator.LessOrEqual:
                return left is decimal l4 && right is decimal r4 && l4 <= r4;
            case ScreenerComparator.Equal:
                // Lifted == treats two nulls as equal, so this check stops null == null from
                // passing; 5 versus null is already false.
                return left == right && left is not null;
            case ScreenerComparator.NotEqual:
                // Lifted != would report null versus 5 as different, so both null checks make a
                // missing value fail the clause instead.
                return left != right && left is not null && right is not null;
            case ScreenerComparator.CrossesAbove:
                return Crosses(clause, current, previous, isUp: true);
            case ScreenerComparator.CrossesBelow:
                return Crosses(clause, current, previous, isUp: false);
            default:
                return false;
        }
    }

    /// <summary>
    /// Evaluate every clause in a criteria object against a row.
    /// Empty criteria is treated as "always true" (no constraint).
    /// </summary>
    public static bool EvaluateCriteria(
        ScreenerCriteria? criteria,
        IScreenerRowValues current,
        IScreenerRowValues? previous)
    {
        ArgumentNullException.ThrowIfNull(current);

        // Null or clause-less criteria place no constraint, so every row passes.
        if (criteria is null || criteria.Clauses.Count == 0)
        {
            return true;
        }

        // Any Combine value other than Or falls through to the all-must-pass loop below.
        if (criteria.Combine == ScreenerCombine.Or)
        {
            foreach (var clause in criteria.Clauses)
            {
                if (Evaluate(clause, current, previous))
                {
                    return true;
                }
            }

            return false;
        }

        foreach (var clause in criteria.Clauses)
        {
            if (!Evaluate(clause, current, previous))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A crossing needs the relation between left and right to change between the two snapshots.
    /// Both operands must resolve in both snapshots.
    /// </summary>
    private static bool Crosses(CriteriaClause clause, IScreenerRowValues current, IScreenerRowValues? previous, bool isUp)
    {
        // Without a previous snapshot no crossing can be detected, so the clause fails.
        if (previous is null)
        {
            return false;
        }

        decimal? currentLeft = ResolveOperand(clause.Left, current);
        decimal? currentRight = ResolveOperand(clause.Right, current);
        decimal? previousLeft = ResolveOperand(clause.Left, previous);
        decimal? previousRight = ResolveOperand(clause.Right, previous);

        if (currentLeft is null
            || currentRight is null
            || previousLeft is null
            || previousRight is null)
        {
            return false;
        }

        decimal cl = currentLeft.Value;
        decimal cr = currentRight.Value;
        decimal pl = previousLeft.Value;
        decimal pr = previousRight.Value;

        // Up example: previous 10 vs 10 and current 11 vs 10 crosses, because a tie counts as the
        // starting side. Previous 9 vs 10 and current 10 vs 10 does not cross, because the end
        // must be strictly above.
        return isUp
            ? pl <= pr && cl > cr
            : pl >= pr && cl < cr;
    }
}
