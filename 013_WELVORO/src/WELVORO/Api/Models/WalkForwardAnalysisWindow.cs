/*
 * Numbered window of in-sample and out-sample metrics, each nullable so an absent value stays
 * distinct from zero.
 */
namespace WELVORO.Api.Models;

public sealed record WalkForwardAnalysisWindow(
    int WindowNumber,
    double? InSampleSharpe,
    double? OutSampleSharpe,
    double? InSampleStabilityScore,
    double? InSampleUlcerIndex,
    double? InSampleReturns,
    double? OutSampleReturns);
