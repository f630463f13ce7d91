/*
 * Converts a caller's equity curve into parallel arrays of timestamp ticks and double equity
 * values, which it hands to the native engine to compute Sharpe, Sortino and recency-weighted
 * annual return in one pass. Calculate does this conversion and returns the native result with its
 * availability flags. The three single-metric helpers each call Calculate and throw when the flag
 * for their metric is zero.
 */
using WELVORO.Engine.Native;

namespace WELVORO.Engine;
/// <summary>
/// It derives from InvalidOperationException, so handlers that catch InvalidOperationException also
/// catch it.
/// </summary>
public sealed class LiveCurrencyMarketClosedException : InvalidOperationException
{
    public LiveCurrencyMarketClosedException(string message)
        : base(message)
    {
    }
}

public static class OptimizationEquityMetrics
{
    public static NativeOptimizationEquityMetricsResult Calculate<T>(
        IReadOnlyList<T> equityCurve,
        Func<T, DateTime> timestampSelector,
        Func<T, decimal> equitySelector,
        double recencyLambda = 0.5)
    {
        ArgumentNullException.ThrowIfNull(equityCurve);
        ArgumentNullException.ThrowIfNull(timestampSelector);
        ArgumentNullException.ThrowIfNull(equitySelector);

        // An empty curve skips renting and still goes to the native engine with empty spans, so
        // the native side sets the availability flags.
        if (equityCurve.Count == 0)
        {
            return NativeEngine.OptimizationEquityMetrics(
                ReadOnlySpan<long>.Empty,
                ReadOnlySpan<double>.Empty,
                recencyLambda);
        }

        // Rent can return arrays longer than requested, so the spans passed below are sliced to
        // Count.
        var rentedTimes = System.Buffers.ArrayPool<long>.Shared.Rent(equityCurve.Count);
        var rentedValues = System.Buffers.ArrayPool<double>.Shared.Rent(equityCurve.Count);
        try
        {
            for (var index = 0; index < equityCurve.Count; index++)
            {
                var timestamp = timestampSelector(equityCurve[index]);
                // Only Local kinds are rejected, so Utc and Unspecified timestamps pass and their
                // ticks are used as they are.
                if (timestamp.Kind == DateTimeKind.Local)
                    throw new ArgumentException(
                        "Equity timestamps must not use local time.",
                        nameof(equityCurve));

                rentedTimes[index] = timestamp.Ticks;
                // Converting decimal to double can round values with more significant digits than
                // a double holds.
                rentedValues[index] = decimal.ToDouble(equitySelector(equityCurve[index]));
            }

            return NativeEngine.OptimizationEquityMetrics(
                rentedTimes.AsSpan(0, equityCurve.Count),
                rentedValues.AsSpan(0, equityCurve.Count),
                recencyLambda);
        }
        finally
        {
            // Returning in finally gives the arrays back to the pool even when a Local timestamp
            // throws partway through the loop.
            System.Buffers.ArrayPool<long>.Shared.Return(rentedTimes);
            System.Buffers.ArrayPool<double>.Shared.Return(rentedValues);
        }
    }

    public static double CalculateSharpeRatio<T>(
        IReadOnlyList<T> equityCurve,
        Func<T, DateTime> timestampSelector,
        Func<T, decimal> equitySelector)
    {
        var metrics = Calculate(equityCurve, timestampSelector, equitySelector);
        // The Has flags are integers, and zero means the native engine produced no value for that
        // metric.
        if (metrics.HasSharpeRatio == 0)
            throw new InvalidDataException(
                "The optimization equity curve does not contain enough observations for Sharpe ratio.");

        return metrics.SharpeRatio;
    }

    public static double CalculateSortinoRatio<T>(
        IReadOnlyList<T> equityCurve,
        Func<T, DateTime> timestampSelector,
        Func<T, decimal> equitySelector)
    {
        var metrics = Calculate(equityCurve, timestampSelector, equitySelector);
        if (metrics.HasSortinoRatio == 0)
            throw new InvalidDataException(
                "The optimization equity curve does not contain enough downside observations for Sortino ratio.");

        return metrics.SortinoRatio;
    }

    public static double CalculateRecencyWeightedAnnualReturn<T>(
        IReadOnlyList<T> equityCurve,
        Func<T, DateTime> timestampSelector,
        Func<T, decimal> equitySelector,
        double lambda)
    {
        // The caller's lambda replaces the default of 0.5 that the other helpers use.
        var metrics = Calculate(equityCurve, timestampSelector, equitySelector, lambda);
        if (metrics.HasRecencyWeightedAnnualReturn == 0)
            throw new InvalidDataException(
                "The optimization equity curve does not contain enough timestamps for recency-weighted annual return.");

        return metrics.RecencyWeightedAnnualReturn;
    }
}
