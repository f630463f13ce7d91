/*
 * Holds the validation helper for catalog lists and the private records that carry a normalized
 * system definition and an indicator lookup key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WELVORO.Api.Models;
using WalkForwardAudit;

namespace WELVORO.Api.Services;
public sealed partial class TradingSystemsService
{
    /// <summary>
    /// Rejects a list that is null, empty or has any blank entry, and otherwise returns a trimmed
    /// copy. For example, [" EURUSD ", "GBPUSD"] yields ["EURUSD", "GBPUSD"], while ["EURUSD", " "]
    /// throws FormatException.
    /// </summary>
    internal static IReadOnlyList<string> RequireNonBlankList(IReadOnlyList<string>? values, string field, string id)
    {
        if (values is null || values.Count == 0 || values.Any(string.IsNullOrWhiteSpace))
            throw new FormatException(id + " catalog " + field + " must be declared.");

        return values.Select(item => item.Trim()).ToList();
    }

    /// <summary>
    /// Normalized form of one guide artifact as produced by ToDefinition; the catalog and the
    /// setup-resolution helpers read systems only through this record.
    /// </summary>
    private sealed record TradingSystemDefinition(
        int Order,
        string PluginId,
        string Id,
        IReadOnlyList<string> Aliases,
        string Name,
        string ShortCode,
        string Family,
        string GuideDocumentId,
        string Summary,
        string Explanation,
        string DefaultSymbol,
        string DefaultTimeframe,
        IReadOnlyList<string> Symbols,
        IReadOnlyList<string> Timeframes,
        IReadOnlyList<int> SessionProfiles,
        string Session,
        IReadOnlyList<string> MarketScope,
        IReadOnlyList<string> IndicatorSummary,
        IReadOnlyList<TradingSystemRuleDto> Rules,
        IReadOnlyList<string> InvalidationRules,
        IReadOnlyList<string> RiskRules,
        IReadOnlyList<string> Limitations,
        string SourceLabel,
        string SourceUrl,
        IReadOnlyList<string> ChartTemplateIds,
        IReadOnlyList<string> ScreenerTemplateNames,
        IReadOnlyList<string> WorkspaceTemplateNames,
        string SetupType,
        string ScoreType,
        IReadOnlyList<string> RequiredIndicatorTypes,
        bool SupportsHistoricalExamples,
        IReadOnlyDictionary<string, string> DefaultParameters);

    /// <summary>
    /// Being a record, two keys are equal when every field is equal, including the
    /// IndicatorDefinition by its own equality.
    /// </summary>
    private sealed record IndicatorKey(
        IndicatorDefinition Definition,
        int Session,
        int StartIndex,
        int EndIndex,
        string Symbol,
        int WindowBars,
        int LookbackBars);
}
