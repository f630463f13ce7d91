namespace WELVORO.Api.Services;

/// <summary>
/// Where an authoritative session projection stands: written and waiting for its check, checked
/// against the platform, or failed with its captured failure.
/// </summary>
public enum AuthoritativeSessionProjectionState
{
    Pending,
    Verified,
    Failed
}

/// <summary>Where a broker deal projection stands, as for the session projections.</summary>
public enum BrokerDealProjectionState
{
    Pending,
    Verified,
    Failed
}
