namespace WELVORO.Api.Models;

/// <summary>
/// Where a job handed to a remote worker stands, from submission to its end.
/// </summary>
public enum RemoteJobStatus
{
    Pending,
    Submitting,
    Queued,
    WaitingForWorker,
    Accepted,
    Running,
    Completed,
    Failed,
    Cancelled,
    OwnershipConflict
}
