using WELVORO.Core.Risk;

namespace WELVORO.Api.Models;

/// <summary>
/// Record equality compares the matrices and factor lists by reference, so responses holding equal
/// values in separate arrays never compare equal.
/// </summary>
public sealed partial record FactorRiskCovarianceResponse(
    string Version,
    DateOnly AsOfDate,
    DateOnly StartDate,
    DateOnly EndDate,
    string BaseCurrency,
    string BenchmarkId,
    string BenchmarkSymbol,
    string BenchmarkName,
    double? BenchmarkBeta,
    int HistoryCount,
    IReadOnlyList<string> FactorIds,
    IReadOnlyList<string> FactorNames,
    double?[][] LongRunCorrelationMatrix,
    double[][] LongRunCovarianceMatrix,
    string[][] CorrelationMatrix,
    int LookbackDays,
    double DecayLambda,
    FactorRiskSettings AppliedSettings,
    FactorRiskCovarianceMatrixDiagnostics EffectiveWindowDiagnostics,
    FactorRiskCovarianceDiagnostics Diagnostics);
