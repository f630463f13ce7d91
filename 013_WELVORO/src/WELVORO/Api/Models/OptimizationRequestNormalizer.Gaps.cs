namespace WELVORO.Api.Models;

public static partial class OptimizationRequestNormalizer
{
    /// <summary>At least one backtest must be allowed to run at a time.</summary>
    internal static void ValidateMaxDegreeOfParallelism(int maxDegreeOfParallelism, object request)
    {
        if (maxDegreeOfParallelism < 1)
            throw new ArgumentOutOfRangeException(nameof(request), maxDegreeOfParallelism, "MaxDegreeOfParallelism must be at least 1.");
    }
}
