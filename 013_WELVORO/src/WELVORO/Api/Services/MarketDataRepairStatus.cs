namespace WELVORO.Api.Services;

/// <summary>
/// The lifecycle states of a repair job; Succeeded and Abandoned are final.
/// </summary>
public enum MarketDataRepairStatus
{
    Pending,
    Running,
    Retrying,
    Succeeded,
    Failed,
    Abandoned
}
