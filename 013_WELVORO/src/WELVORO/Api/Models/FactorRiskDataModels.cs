/*
 * Immutable positional records that carry factor-risk data: provider listings, history checks, a
 * catalog of defaults and presets, a holdings request, a coverage summary and per-series return
 * data.
 */
namespace WELVORO.Api.Models;

public sealed record FactorRiskDataProvider(
    string Key,
    string DisplayName,
    bool Available,
    bool RequiresApiKey,
    string Summary);

/// <summary>
/// Passed is stored separately from the Status text, so the two are not derived from each other
/// here.
/// </summary>
public sealed record RiskHistoryCheck(
    string Key,
    string Description,
    string Status,
    bool Passed,
    string Evidence,
    string Recommendation);

/// <summary>
/// Groups default model, settings, scenarios, presets, providers and factors into one value; its
/// lists are read-only views.
/// </summary>
public sealed record FactorRiskDataCatalog(
    string PreflightUrl,
    string DefaultProvider,
    string DefaultPresetId,
    FactorRiskModelRequest DefaultModel,
    WELVORO.Core.Risk.FactorRiskSettings DefaultSettings,
    IReadOnlyList<WELVORO.Core.Risk.FactorRiskScenario> DefaultScenarios,
    IReadOnlyList<FactorRiskPreset> Presets,
    IReadOnlyList<FactorRiskDataProvider> Providers,
    IReadOnlyList<FactorRiskProxyDefinition> DefaultFactors,
    string DataPolicy);

/// <summary>
/// Unlike the catalog, its list members are mutable List instances, and MinWeight may be null.
/// </summary>
public sealed record FactorRiskHoldingsRequest(
    bool AutoFetch,
    List<string> Tickers,
    string Provider,
    string Granularity,
    decimal? MinWeight,
    List<FactorRiskHoldingHistoryOverride> HistoricalHoldings,
    FactorRiskModelRequest Model,
    List<FactorRiskCurrencyConversion> CurrencyConversions);

/// <summary>
/// Both observation dates are nullable, so a coverage value can exist without any dated
/// observations.
/// </summary>
public sealed record FactorRiskDataCoverage(
    string Provider,
    string Model,
    bool AutoFetch,
    string Granularity,
    int ObservationCount,
    DateOnly? FirstObservationDate,
    DateOnly? LastObservationDate,
    int MinimumRecommended,
    string QualityStatus);

/// <summary>
/// Pairs a series' return observations with its latest close price and that price's date.
/// </summary>
public sealed record FactorRiskDataSeries(
    string Id,
    string Name,
    string Group,
    FactorRiskProxyDefinition Source,
    IReadOnlyList<WELVORO.Core.Risk.FactorRiskObservation> Returns,
    decimal LastClose,
    DateOnly LastCloseDate,
    WELVORO.Core.Risk.FactorRiskProvenance Provenance);
