using System.Collections.Generic;

namespace WELVORO.Api.Models;

/// <summary>
/// DTO representing a trading system catalog item with strategy metadata.
/// </summary>
public sealed record TradingSystemCatalogItemDto(
    /// <summary>Catalog entry ID.</summary>
    int Id,
    /// <summary>Engine type.</summary>
    string EngineType,
    /// <summary>Strategy name.</summary>
    string StrategyName,
    /// <summary>Strategy tags/categories.</summary>
    IReadOnlyList<string> StrategyTypes,
    /// <summary>Display name.</summary>
    string DisplayName,
    /// <summary>Short description.</summary>
    string Description,
    /// <summary>Summary.</summary>
    string Summary,
    /// <summary>Source code or JSON definition.</summary>
    string SourceCode,
    /// <summary>Supported symbols.</summary>
    string Symbols,
    /// <summary>Rationale.</summary>
    string Rationale,
    /// <summary>Complexity.</summary>
    string Complexity,
    /// <summary>Holding period.</summary>
    string HoldingPeriod,
    /// <summary>Entry conditions.</summary>
    IReadOnlyList<string> EntryConditions,
    /// <summary>Exit conditions.</summary>
    IReadOnlyList<string> ExitConditions,
    /// <summary>Trading filters.</summary>
    IReadOnlyList<string> Filters,
    /// <summary>Stop loss.</summary>
    string StopLoss,
    /// <summary>Position sizing methods.</summary>
    IReadOnlyList<string> PositionSizing,
    /// <summary>Hard rules.</summary>
    IReadOnlyList<string> HardRules,
    /// <summary>Strategy rules.</summary>
    IReadOnlyList<TradingSystemRuleDto> Rules,
    /// <summary>Episodic pivot conditions.</summary>
    IReadOnlyList<string> EpisodicPivots,
    /// <summary>Indicators.</summary>
    IReadOnlyList<string> Indicators,
    /// <summary>Timeframes.</summary>
    IReadOnlyList<string> Timeframes,
    /// <summary>Trading parameters.</summary>
    string Parameters,
    /// <summary>Trade direction.</summary>
    string Direction,
    /// <summary>Market regimes where strategy works.</summary>
    IReadOnlyList<string> Regimes,
    /// <summary>Markets supported.</summary>
    IReadOnlyList<string> Markets,
    /// <summary>Asset classes.</summary>
    IReadOnlyList<string> AssetClasses,
    /// <summary>Tags.</summary>
    IReadOnlyList<string> Tags,
    /// <summary>Source name.</summary>
    string SourceName,
    /// <summary>Source URL.</summary>
    string SourceUrl,
    /// <summary>Notes.</summary>
    IReadOnlyList<string> Notes,
    /// <summary>Whether the source is a pattern.</summary>
    bool SourceIsPattern,
    /// <summary>Metadata key-value pairs.</summary>
    IReadOnlyDictionary<string, string> Metadata,
    /// <summary>Whether the entry has indicators.</summary>
    bool HasIndicators,
    /// <summary>Import timestamp.</summary>
    string ImportedAt)
{
    // The members the trading-system catalog sorts and counts by; the name is the display name.
    public string Name => DisplayName;
    public int Order { get; init; } = int.MaxValue;
    public bool IsAvailable { get; init; }
}
