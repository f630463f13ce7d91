namespace WELVORO.Api.Services;

/// <summary>
/// Unlike the session record, observed and verified times may be null here; the byte[] sets compare
/// by reference too.
/// </summary>
public sealed record BrokerDealProjectionRecord(
    string SchemaVersion,
    string AuthorityPhase,
    string PlatformEnvironmentIdentity,
    long DealTicket,
    string DealId,
    byte[] DeclaredCompatibilityFailureSet,
    byte[] RequiredCompatibilityInputSet,
    string? BrokerOrOrderIdentity,
    long? ActualActionTimestampUtcMs,
    string ActualActionTimestampBasis,
    BrokerDealProjectionState State,
    DateTime? FirstObservedAtUtc,
    DateTime? LastVerifiedAtUtc,
    DateTime? FailureCapturedAtUtc);
