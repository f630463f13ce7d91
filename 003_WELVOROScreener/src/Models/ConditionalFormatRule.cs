/*
 * Holds one user-defined conditional format rule as an immutable record; Id, Scope and Kind must
 * be set in the object initializer, and the other settings are optional.
 */
namespace WELVORO.Screener.Models;

/// <summary>
/// User-authored conditional format rule.
/// </summary>
public sealed record ConditionalFormatRule
{
	/// <summary>
	/// Record equality compares every property, so two rules with the same Id but different
	/// settings are not equal.
	/// </summary>
	public required string                     Id              { get; init; }
	public required ConditionalFormatScope     Scope           { get; init; }

	/// <summary>
	/// Target column id for cell-scope rules.
	/// </summary>
	public string?                              ColumnId        { get; init; }

	public required ScreenerCellFormatKind      Kind            { get; init; }

	public CriteriaClause?                      Condition       { get; init; }

	public double?                              HeatmapMin      { get; init; }
	public double?                              HeatmapMax      { get; init; }

	public string?                              Background      { get; init; }
	public string?                              TextColor       { get; init; }
	public bool                                 ColorblindSafe  { get; init; }

	/// <summary>
	/// Defaults to true, so a rule stays enabled unless its initializer sets false.
	/// </summary>
	public bool                                 Enabled         { get; init; } = true;
}
