namespace WELVORO.Api.Services;

public sealed partial class PortfolioOptimizationJob
{
    /// <summary>Guards the job's status and cancellation flags.</summary>
    private readonly object _gate = new();
}
