namespace WELVORO.Api.Services;

/// <summary>How many candidates an optimization runs at once on this machine.</summary>
internal static class OptimizationParallelismPolicy
{
    /// <summary>The requested parallelism, at least one and at most the host's processors.</summary>
    internal static int ResolveEffectiveForCurrentHost(int requested) =>
        Math.Clamp(requested, 1, Math.Max(1, Environment.ProcessorCount));
}
