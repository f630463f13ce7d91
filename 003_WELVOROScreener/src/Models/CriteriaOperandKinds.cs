namespace WELVORO.Screener.Models;

/// <summary>The <see cref="CriteriaOperand.Kind"/> values, in the lower case the evaluator matches.</summary>
public static class CriteriaOperandKinds
{
    public const string ColumnRef = "abs";
    public const string LiveField = "column";
    public const string CachedIndicator = "indicator";
    public const string Constant = "constant";
}
