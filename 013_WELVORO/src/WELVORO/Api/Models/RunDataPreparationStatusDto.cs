namespace WELVORO.Api.Models;

/// <summary>Where a run's data preparation stands: checking, downloading, done, skipped or failed.</summary>
public sealed record RunDataPreparationStatusDto
{
    public RunDataPreparationPhase Phase { get; init; }

    /// <summary>The phase in lower case, as clients compare it ("completed", "skipped", ...).</summary>
    public string State => Phase.ToString().ToLowerInvariant();

    public string? Message { get; init; }
}

public enum RunDataPreparationPhase
{
    Waiting,
    Checking,
    Downloading,
    Completed,
    Skipped,
    Failed
}
