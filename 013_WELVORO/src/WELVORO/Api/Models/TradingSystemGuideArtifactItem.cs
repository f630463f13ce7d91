/*
 * Immutable record describing one trading-system guide entry: its identity and names, default
 * symbol and timeframe, rule lists, template references and default parameters. Each member is
 * init-only, and all but two are required, so an object initializer that leaves any of them out
 * will not compile. Only Order and SupportsHistoricalExamples are nullable and may be left unset.
 */
using System.Collections.Generic;

namespace WELVORO.Api.Models;

/// <summary>
/// Record equality compares members, but the list and dictionary members compare by reference, so
/// two items with equal contents held in separate lists are not equal.
/// </summary>
public sealed record TradingSystemGuideArtifactItem
{
    /// <summary>
    /// Left null when no position is given; no default is supplied here.
    /// </summary>
    public int? Order { get; init; }

    public required string Id { get; init; }

    public required string PluginId { get; init; }

    public required IReadOnlyList<string> Aliases { get; init; }

    public required string Name { get; init; }

    public required string ShortCode { get; init; }

    public required string Family { get; init; }

    public required string GuideDocumentId { get; init; }

    public required string Summary { get; init; }

    public required string Explanation { get; init; }

    public required string DefaultSymbol { get; init; }

    public required string DefaultTimeframe { get; init; }

    public required string SymbolSet { get; init; }

    public required IReadOnlyList<string> Symbols { get; init; }

    public required IReadOnlyList<string> Timeframes { get; init; }

    public required string Session { get; init; }

    public required IReadOnlyList<string> MarketScope { get; init; }

    public required IReadOnlyList<string> IndicatorSummary { get; init; }

    public required IReadOnlyList<TradingSystemRuleDto> Rules { get; init; }

    public required IReadOnlyList<string> InvalidationRules { get; init; }

    public required IReadOnlyList<string> RiskRules { get; init; }

    public required IReadOnlyList<string> Limitations { get; init; }

    public required string SourceLabel { get; init; }

    public required string SourceUrl { get; init; }

    public required IReadOnlyList<string> ChartTemplateIds { get; init; }

    public required IReadOnlyList<string> ScreenerTemplateNames { get; init; }

    public required IReadOnlyList<string> WorkspaceTemplateNames { get; init; }

    public required string SetupType { get; init; }

    public required string ScoreType { get; init; }

    public required IReadOnlyList<string> RequiredIndicatorTypes { get; init; }

    /// <summary>
    /// Null means not stated, which is distinct from false.
    /// </summary>
    public bool? SupportsHistoricalExamples { get; init; }

    public required IReadOnlyList<int> HistoricalSessionProfiles { get; init; }

    /// <summary>
    /// Both keys and values are stored as raw strings; nothing here parses or validates them.
    /// </summary>
    public required IReadOnlyDictionary<string, string> DefaultParameters { get; init; }
}
