/*
 * Carries a session projection's identity, compatibility byte sets, state and observation times as
 * one positional record.
 */
namespace WELVORO.Api.Services;

/// <summary>
/// Generated equality compares the byte arrays by reference, not by contents.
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
