/*
 * Records that carry factor-risk requests and responses for the API. An analysis response bundles
 * a core factor-risk result with the data coverage, proxy definitions, holdings data, optional
 * valuation and a read-only flag. A benchmark request leaves every field optional, and its
 * response reports the resolved benchmark with rows, factors and price-date bounds.
 */
using System.Text.Json.Serialization;

namespace WELVORO.Api.Models;

public sealed record FactorRiskAnalysisResponse(
    string Mode,
    string Account,
    string Environment,
    string BookName,
    string RecommendedActionBias,
    global::WELVORO.Core.Risk.FactorRiskResult Result,
    IReadOnlyList<FactorRiskDataCoverage> DataCoverage,
    IReadOnlyList<FactorRiskProxyDefinition> ProxyDefinitions,
    FactorRiskHoldingsDataResult HoldingsData,
    FactorRiskResearchValuation? Valuation,
    bool ReadOnly)
{
    /// <summary>
    /// Notes is not a constructor parameter, so it stays null unless set with an object
    /// initializer.
    /// </summary>
    public string? Notes { get; init; }
}

public sealed partial record FactorRiskBenchmarkRequest
{
    /// <summary>
    /// Every request field is nullable, so callers may leave any of them out.
    /// </summary>
    public string? Mode { get; init; }

    public string? Account { get; init; }

    public string? Environment { get; init; }

    public string? BookName { get; init; }

    /// <summary>
    /// AsOfDate may be omitted here, but the response's AsOfDate is always present.
    /// </summary>
    public DateOnly? AsOfDate { get; init; }

    public List<FactorRiskCustomBenchmarkHolding>? Holdings { get; init; }
}

public sealed partial record FactorRiskBenchmarkResponse(
    string Mode,
    string Account,
    string Environment,
    string BookName,
    string BenchmarkName,
    DateOnly AsOfDate,
    DateOnly? MinPriceDate,
    DateOnly? MaxPriceDate,
    DateTimeOffset? GeneratedAt,
    double? GrossExposure,
    double? NetExposure,
    string? BenchmarkMode,
    int RequestedLookbackDays,
    IReadOnlyList<string> RequestedSymbols,
    int ResolvedSymbolCount,
    int ReturnObservationCount,
    IReadOnlyList<FactorRiskBenchmarkRow> Rows,
    IReadOnlyList<FactorRiskBenchmarkFactor> Factors)
{
    public string? AutoSource { get; init; }

    public string? AutoSourceDetail { get; init; }

    public DateTimeOffset? PriceCutoff { get; init; }

    public string? ValuationSource { get; init; }

    public string? ValuationNote { get; init; }

    /// <summary>
    /// Warnings starts as an empty list, so it is not null when left unset.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = [];
}
