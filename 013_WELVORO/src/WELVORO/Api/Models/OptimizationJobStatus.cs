namespace WELVORO.Api.Models;

/// <summary>
/// Where an optimization job stands: queued and preparing its data, running and testing its
/// candidates, building its results, then one of the final states (Completed, Succeeded, Failed,
/// Cancelled). Stored and sent by name.
/// </summary>
public enum OptimizationJobStatus
{
    Pending,
    Queued,
    Preparing,
    Running,
    TestingCandidates,
    BuildingResults,
    Completed,
    Succeeded,
    Failed,
    Cancelled
}
