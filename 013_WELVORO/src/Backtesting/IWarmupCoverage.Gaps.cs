namespace Backtesting;

/// <summary>The check that GetCoverageAsync maps to a warmup coverage.</summary>
internal partial interface IWarmupCoverage
{
    /// <summary>True when the loader holds bars for the whole window.</summary>
    Task<bool> CoversAsync(DateTime startUtc, DateTime endUtc, CancellationToken ct);
}
