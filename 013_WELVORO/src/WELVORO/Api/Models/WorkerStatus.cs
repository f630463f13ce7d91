namespace WELVORO.Api.Models;

/// <summary>A configured worker's state at its last health check; Unknown when none ran.</summary>
public enum WorkerStatus
{
    Unknown,
    Online,
    Offline,
    Timeout
}
