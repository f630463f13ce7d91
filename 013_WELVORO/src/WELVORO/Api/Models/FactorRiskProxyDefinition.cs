namespace WELVORO.Api.Models;

/// <summary>
/// Holds only strings and a nullable int, so record equality compares every field by value.
/// </summary>
public sealed record FactorRiskProxyDefinition(
    string Id,
    string Name,
    string Group,
    string Description,
    string SourceUrl,
    string Symbol,
    string DataFeedId,
    string DataFeedAccountId,
    string AssetClass,
    string HistoricalAdjustmentMode,
    string QuoteCurrency,
    int? DailyDateOffsetDays,
    string ReturnTransform,
    string BenchmarkId)
{
    /// <summary>A definition with every text blank, for object initializers that set only what they need.</summary>
    public FactorRiskProxyDefinition()
        : this("", "", "", "", "", "", "", "", "", "", "", null, "", "")
    {
    }
}
