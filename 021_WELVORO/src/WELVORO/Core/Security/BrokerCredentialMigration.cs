using System;
using Microsoft.Extensions.Logging;

namespace WELVORO.Core.Security;

/// <summary>
/// Records one explicit current-user Windows Credential Manager write.
/// The secret is verified before this receipt is returned and is never stored here.
/// </summary>
public sealed record BrokerCredentialWriteReceipt(
    BrokerCredentialStatus Credential,
    bool Verified,
    bool Created,
    bool Migrated);

/// <summary>
/// Receipt returned by an explicitly requested migration of a legacy
/// Windows Credential Manager WELVORO secret to broker-owned vault storage.
/// Exception messages are intentionally not serialized because they can
/// contain local paths and operating-system error details.
/// </summary>
public sealed record BrokerCredentialMigrationResult
{
    /// <summary>
    /// Defaults to empty rather than null, so readers of an unpopulated result never get null from
    /// Provider, Profile or Status.
    /// </summary>
    public string Provider { get; init; } = string.Empty;

    public string Profile { get; init; } = string.Empty;

    public string Status { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to false, so a result reads as verified only when it is set explicitly.
    /// </summary>
    public bool Verified { get; init; }

    /// <summary>
    /// Stays null unless set, which keeps an absent revision distinct from revision zero.
    /// </summary>
    public long? Revision { get; init; }

    public string? SettingId { get; init; }

    public string? ErrorCode { get; init; }

    /// <summary>
    /// Sanitized detail message for CLI/GUI display.
    /// Set on Failed/Skipped status without exposing sensitive OS/path details.
    /// </summary>
    public string? Message { get; init; }
}

/// <summary>
/// Thrown when a broker vault optimistic-concurrency check fails because the
/// caller supplied a stale expected revision.
/// </summary>
public sealed class BrokerCredentialConflictException : InvalidOperationException
{
    private readonly long _currentRevision;

    /// <summary>
    /// Carries the stored revision so the caller can compare it with the stale expected revision it
    /// supplied.
    /// </summary>
    public BrokerCredentialConflictException(string message, long currentRevision)
        : base(message)
        => _currentRevision = currentRevision;

    /// <summary>The revision that is currently stored in the vault.</summary>
    public long CurrentRevision => _currentRevision;
}
