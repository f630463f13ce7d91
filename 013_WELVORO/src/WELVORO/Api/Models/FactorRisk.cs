namespace WELVORO.Api.Models;

/// <summary>
/// One row in a factor-risk benchmark-replicating portfolio build.
/// </summary>
public sealed partial record FactorRiskBenchmarkRow(
    string Symbol,
    string AssetId,
    string Status,
    string? Reason,
    double? PortfolioWeight,
    double? BenchmarkWeight,
    double? ActiveWeight,
    IReadOnlyDictionary<string, double> Exposures,
    IReadOnlyDictionary<string, double> PortfolioExposures,
    IReadOnlyDictionary<string, double> BenchmarkExposures,
    IReadOnlyDictionary<string, double> ActiveExposures
);

/// <summary>
/// A matched factor exposure versus the benchmark.
/// </summary>
public sealed partial record FactorRiskBenchmarkFactor(
    string Id,
    string Name,
    double PortfolioExposure,
    double? MatchedPortfolioExposure,
    double? MatchedBenchmarkExposure,
    double? MatchedActiveExposure
);

/// <summary>
/// The constituent holdings prepared from one benchmark holdings snapshot.
/// </summary>
public sealed partial record FactorRiskBenchmarkHoldings(
    string BenchmarkId,
    string Name,
    DateOnly? AsOf,
    DateOnly? FiledOn,
    DateTimeOffset? AcceptedAtUtc,
    double ReportedTotalWeight,
    IReadOnlyList<FactorRiskBenchmarkHolding> Holdings,
    string SourceUrl,
    string SourceHash,
    DateTimeOffset RetrievedAtUtc,
    string RightsBasis,
    string MetadataBasis
);

/// <summary>
/// One constituent in a benchmark holdings snapshot.
/// </summary>
public sealed partial record FactorRiskBenchmarkHolding(
    string Symbol,
    string CusipReference,
    string Name,
    double PercentageWeight,
    bool Cash,
    string Basis
);
