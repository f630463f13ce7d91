/*
 * Turns one raw guide artifact into a TradingSystemDefinition. Optional text is trimmed and
 * defaults to empty, and required text goes through ResolveCatalogText. Required lists go through
 * RequireNonBlankList, which throws FormatException naming the system id. Missing indicator types
 * are derived from the setup and score types, and parameter keys become case-insensitive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

public sealed partial class TradingSystemsService
{
    private static TradingSystemDefinition ToDefinition(TradingSystemGuideArtifactItem artifact)
    {
        // The raw id is passed as its own context, since no validated id exists yet; every later
        // field is reported against this resolved id.
        var id = ResolveCatalogText(artifact.Id, nameof(TradingSystemGuideArtifactItem.Id), artifact.Id);
        var setupType = artifact.SetupType?.Trim() ?? string.Empty;
        var scoreType = artifact.ScoreType?.Trim() ?? string.Empty;
        // Blank entries are dropped and duplicates removed ignoring case, so ["RSI", "rsi", ""]
        // becomes ["RSI"].
        var requiredIndicatorTypes = artifact.RequiredIndicatorTypes?
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(item => item.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList() ?? [];

        // Fallback when no indicator types are declared: the setup type, then the score type
        // unless it equals the setup type ignoring case. For example, setup "Swing" and score
        // "swing" give only ["Swing"].
        if (requiredIndicatorTypes.Count == 0)
        {
            if (setupType.Length > 0)
                requiredIndicatorTypes.Add(setupType);

            if (scoreType.Length > 0 &&
                !requiredIndicatorTypes.Contains(scoreType, StringComparer.OrdinalIgnoreCase))
            {
                requiredIndicatorTypes.Add(scoreType);
            }
        }

        // A system that claims historical examples must name a setup type, because setup type is
        // what those runs detect; the exception message is just the id.
        if (artifact.SupportsHistoricalExamples == true && setupType.Length == 0)
            throw new FormatException(id);

        // A missing Order becomes int.MaxValue, so such systems sort after every ordered one.
        var order = artifact.Order ?? int.MaxValue;
        var pluginId = ResolveCatalogText(artifact.PluginId, nameof(TradingSystemGuideArtifactItem.PluginId), id);
        // Unlike indicator types, aliases are trimmed and blanks dropped but duplicates are kept.
        var aliases = artifact.Aliases?
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(item => item.Trim())
            .ToList() ?? [];
        var name = ResolveCatalogText(artifact.Name, nameof(TradingSystemGuideArtifactItem.Name), id);
        var shortCode = ResolveCatalogText(artifact.ShortCode, nameof(TradingSystemGuideArtifactItem.ShortCode), id);
        var family = ResolveCatalogText(artifact.Family, nameof(TradingSystemGuideArtifactItem.Family), id);
        var guideDocumentId = ResolveCatalogText(artifact.GuideDocumentId, nameof(TradingSystemGuideArtifactItem.GuideDocumentId), id);
        var summary = ResolveCatalogText(artifact.Summary, nameof(TradingSystemGuideArtifactItem.Summary), id);
        var explanation = ResolveCatalogText(artifact.Explanation, nameof(TradingSystemGuideArtifactItem.Explanation), id);
        var defaultSymbol = ResolveCatalogText(artifact.DefaultSymbol, nameof(TradingSystemGuideArtifactItem.DefaultSymbol), id);
        var defaultTimeframe = ResolveCatalogText(artifact.DefaultTimeframe, nameof(TradingSystemGuideArtifactItem.DefaultTimeframe), id);
        var symbols = RequireNonBlankList(artifact.Symbols, nameof(TradingSystemGuideArtifactItem.Symbols), id);
        var timeframes = RequireNonBlankList(artifact.Timeframes, nameof(TradingSystemGuideArtifactItem.Timeframes), id);
        // Session profiles are optional; an empty list later makes ApplyDerivedSessionParameters
        // choose session 1.
        var sessionProfiles = artifact.HistoricalSessionProfiles is null
            ? []
            : artifact.HistoricalSessionProfiles.ToList();
        var session = ResolveCatalogText(artifact.Session, nameof(TradingSystemGuideArtifactItem.Session), id);
        var marketScope = RequireNonBlankList(artifact.MarketScope, nameof(TradingSystemGuideArtifactItem.MarketScope), id);
        var indicatorSummary = RequireNonBlankList(artifact.IndicatorSummary, nameof(TradingSystemGuideArtifactItem.IndicatorSummary), id);
        // Rules are only checked for presence; a null or empty list throws, and individual rules
        // are passed through unchanged.
        var rules = artifact.Rules;
        if (rules is null || rules.Count <= 0)
            throw new FormatException(id + " system must define at least one structured rule.");
        var invalidationRules = RequireNonBlankList(
            artifact.InvalidationRules,
            nameof(TradingSystemGuideArtifactItem.InvalidationRules),
            id);
        var riskRules = RequireNonBlankList(artifact.RiskRules, nameof(TradingSystemGuideArtifactItem.RiskRules), id);
        var limitations = RequireNonBlankList(artifact.Limitations, nameof(TradingSystemGuideArtifactItem.Limitations), id);
        var sourceLabel = ResolveCatalogText(artifact.SourceLabel, nameof(TradingSystemGuideArtifactItem.SourceLabel), id);
        // The source URL is optional and may end up empty, unlike the source label.
        var sourceUrl = artifact.SourceUrl?.Trim() ?? string.Empty;
        var chartTemplateIds = RequireNonBlankList(artifact.ChartTemplateIds, nameof(TradingSystemGuideArtifactItem.ChartTemplateIds), id);
        var screenerTemplateNames = RequireNonBlankList(artifact.ScreenerTemplateNames, nameof(TradingSystemGuideArtifactItem.ScreenerTemplateNames), id);
        // Workspace templates are optional: blanks are dropped and an absent list becomes empty,
        // whereas screener templates must be present.
        var workspaceTemplateNames = artifact.WorkspaceTemplateNames?
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(item => item.Trim())
            .ToList() ?? [];
        return new TradingSystemDefinition(
            order,
            pluginId,
            id,
            [.. aliases],
            name,
            shortCode,
            family,
            guideDocumentId,
            summary,
            explanation,
            defaultSymbol,
            defaultTimeframe,
            symbols,
            timeframes,
            sessionProfiles,
            session,
            marketScope,
            indicatorSummary,
            rules,
            invalidationRules,
            riskRules,
            limitations,
            sourceLabel,
            sourceUrl,
            chartTemplateIds,
            screenerTemplateNames,
            workspaceTemplateNames,
            setupType,
            scoreType,
            requiredIndicatorTypes,
            artifact.SupportsHistoricalExamples ?? false,
            artifact.DefaultParameters is null
                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : artifact.DefaultParameters.ToDictionary(
                    pair => pair.Key,
                    pair => pair.Value,
                    StringComparer.OrdinalIgnoreCase));
    }
}
