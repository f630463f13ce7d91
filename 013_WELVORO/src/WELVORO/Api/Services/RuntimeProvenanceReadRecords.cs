namespace WELVORO.Api.Services;

/// <summary>
/// Record equality compares the byte[] sets by reference, so two projections holding equal bytes in
/// separate arrays are unequal.
/// </summary>
public sealed record AuthoritativeSessionProjectionRecord(
    string SchemaVersion,
    string AuthorityPhase,
    string SourcePath,
    string SourceIdentity,
    string PlatformEnvironmentIdentity,
    string SessionInstanceId,
    byte[] DeclaredCompatibilityFailureSet,
    byte[] RequiredCompatibilityInputSet,
    AuthoritativeSessionProjectionState State,
    DateTime FirstObservedAtUtc,
    DateTime LastVerifiedAtUtc,
    DateTime? FailureCapturedAtUtc,
    string? FailureDetail);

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
