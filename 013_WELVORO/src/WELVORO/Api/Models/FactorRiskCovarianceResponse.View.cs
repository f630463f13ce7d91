/*
 * Exposes the covariance response's positional members under the shorter names the CSV export
 * reads. The aliases are read-only and return the positional values, while Statuses and the scale
 * fields have their own storage and default to empty or zero.
 */
namespace WELVORO.Api.Models;

/// <summary>The covariance view's rows as the CSV export reads them.</summary>
public sealed partial record FactorRiskCovarianceResponse
{
    public IReadOnlyList<string> Ids => FactorIds;
    public IReadOnlyList<string> Names => FactorNames;
    public double[][] Values => LongRunCovarianceMatrix;
    public DateOnly ModelDate => AsOfDate;
    public DateOnly TrainingStart => StartDate;
    public DateOnly DataThrough => EndDate;
    public string[][] Statuses { get; init; } = [];
    public string? SnapshotId { get; init; }
    public string? Source { get; init; }
    public string? Measure { get; init; }
    public string? Scale { get; init; }
    public string? Units { get; init; }
    public double DailyCovarianceMultiplier { get; init; }
    public string? ScaleBasis { get; init; }
}
