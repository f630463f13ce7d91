/*
 * Builds the research view of a finished optimization from its stored result table. The inputs are
 * checked first, and the metric is chosen from zValue or otherwise from kind. Each successful row
 * becomes a point carrying that value, its return, its drawdown and the x and y parameter values.
 * Three lists are derived from the same points: a ranked table of finite values, a Pareto set on
 * return against drawdown, and, when axes are given, the top ranked points that have both axis
 * values.
 */
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>The metric a surface reads from each successful candidate row.</summary>
public static class OptimizationSurfaceKinds
{
    /// <summary>
    /// These strings are matched exactly by the switch in AnalyzeSurface; any other value throws.
    /// </summary>
    public const string Objective = "objective";
    public const string TotalReturn = "totalReturnPct";
    public const string MaxDrawdown = "maxDrawdownPct";
    public const string ProfitFactor = "profitFactor";
    public const string WinRate = "winRate";
}

public sealed class OptimizationSurfacePoint
{
    public required string BacktestId { get; init; }
    public required Dictionary<string, object?> Parameters { get; init; }
    /// <summary>
    /// The chosen metric's value; it can be NaN or infinite, which keeps the point out of Table and
    /// Surface3d.
    /// </summary>
    public double Value { get; init; }
    public decimal TotalReturnPct { get; init; }
    public decimal MaxDrawdownPct { get; init; }
    /// <summary>
    /// X and Y are the raw parameter values for the axes, or null when no axis was requested or the
    /// row lacks that parameter.
    /// </summary>
    public object? X { get; init; }
    public object? Y { get; init; }
}

public sealed class OptimizationSurfaceResponse
{
    public required string OptimizationId { get; init; }
    public required string Kind { get; init; }
    public double TrainFraction { get; init; }
    public int CandidateCount { get; init; }
    public required List<OptimizationSurfacePoint> Table { get; init; }
    public required List<OptimizationSurfacePoint> Pareto { get; init; }
    public required List<OptimizationSurfacePoint> Surface3d { get; init; }
}

/// <summary>
/// The surface of a completed optimization, as the research route asks for it: the successful
/// candidates valued by the chosen metric, the best of them as a table, the candidates no other
/// beats on both return and drawdown, and, with an x and a y parameter, up to max3dPoints points.
/// </summary>
public static partial class OptimizationResearchService
{
    public static OptimizationSurfaceResponse AnalyzeSurface(
        OptimizationResultResponse table,
        string kind,
        double trainFraction,
        int max3dPoints,
        int tableLimit,
        string? xParam,
        string? yParam,
        string? zValue,
        CancellationToken cancellationToken)
    {
        // The fraction must lie strictly between 0 and 1; here it is only validated and copied
        // into the response.
        if (!double.IsFinite(trainFraction) || trainFraction <= 0 || trainFraction >= 1)
            throw new ArgumentException("trainFraction must be between 0 and 1.", nameof(trainFraction));
        if (tableLimit < 1 || tableLimit > 1000)
            throw new ArgumentException("tableLimit must be between 1 and 1000.", nameof(tableLimit));
        if (max3dPoints < 0)
            throw new ArgumentException("max3dPoints must not be negative.", nameof(max3dPoints));
        // An x axis without a y axis, or the reverse, is rejected; both must be given or neither.
        if (string.IsNullOrWhiteSpace(xParam) != string.IsNullOrWhiteSpace(yParam))
            throw new ArgumentException("xParam and yParam go together.", nameof(xParam));
        // A non-blank zValue overrides kind, and it is also the kind reported back in the
        // response.
        var metric = string.IsNullOrWhiteSpace(zValue) ? kind : zValue;
        Func<OptimizationBacktestResultDto, double> value = metric switch
        {
            OptimizationSurfaceKinds.Objective => row => row.TargetMetricValue ?? double.NaN,
            OptimizationSurfaceKinds.TotalReturn => row => (double)row.TotalReturnPct,
            OptimizationSurfaceKinds.MaxDrawdown => row => (double)row.MaxDrawdownPct,
            OptimizationSurfaceKinds.ProfitFactor => row => (double)row.ProfitFactor,
            OptimizationSurfaceKinds.WinRate => row => (double)row.WinRate,
            _ => throw new ArgumentException($"Unknown surface kind '{metric}'.", nameof(kind))
        };

        var points = new List<OptimizationSurfacePoint>();
        // Failed rows are skipped entirely, so they appear in none of the three lists.
        foreach (var row in table.Results.Where(row => row.Success))
        {
            cancellationToken.ThrowIfCancellationRequested();
            points.Add(new OptimizationSurfacePoint
            {
                BacktestId = row.BacktestId,
                Parameters = row.Parameters,
                Value = value(row),
                TotalReturnPct = row.TotalReturnPct,
                MaxDrawdownPct = row.MaxDrawdownPct,
                X = xParam is null ? null : row.Parameters.GetValueOrDefault(xParam),
                Y = yParam is null ? null : row.Parameters.GetValueOrDefault(yParam)
            });
        }
        // Ties in value are broken by ordinal backtest id, so the order is repeatable across
        // calls.
        var ranked = points.Where(point => double.IsFinite(point.Value))
            .OrderByDescending(point => point.Value).ThenBy(point => point.BacktestId, StringComparer.Ordinal).ToList();
        // A candidate is on the Pareto set when no other has at least its return with less
        // drawdown, or more return with no more drawdown.
        var pareto = points.Where(point => !points.Any(other =>
                (other.TotalReturnPct >= point.TotalReturnPct && other.MaxDrawdownPct < point.MaxDrawdownPct) ||
                (other.TotalReturnPct > point.TotalReturnPct && other.MaxDrawdownPct <= point.MaxDrawdownPct)))
            .OrderBy(point => point.MaxDrawdownPct).ThenBy(point => point.BacktestId, StringComparer.Ordinal).ToList();
        return new OptimizationSurfaceResponse
        {
            OptimizationId = table.Id,
            Kind = metric,
            TrainFraction = trainFraction,
            CandidateCount = points.Count,
            Table = ranked.Take(tableLimit).ToList(),
            Pareto = pareto,
            Surface3d = xParam is null ? [] : ranked.Where(point => point.X is not null && point.Y is not null).Take(max3dPoints).ToList()
        };
    }
}
