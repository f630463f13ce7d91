/*
 * Defines the settings and health record for a background supervisor that keeps one required live
 * session running, along with the test for whether a reported session status calls for a restart.
 * Each option has a matching environment variable name constant declared beside it. The health
 * snapshot's properties are init-only, so the supervisor's non-readonly _health field must be
 * replaced with a new record on each change rather than edited in place.
 */
using WELVORO.Api.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Text.Json;

namespace WELVORO.Api.Services;

public sealed record RequiredLiveSessionSupervisorOptions
{
    public const string RequiredInstanceKeyEnvVar = "WELVORO_LIVE_REQUIRED_INSTANCE_KEY";
    public const string RestartOnFailureEnvVar = "WELVORO_LIVE_AUTO_RESTART_FAILED";
    public const string PollSecondsEnvVar = "WELVORO_LIVE_SUPERVISOR_POLL_SECONDS";
    public const string InitialRestartDelaySecondsEnvVar = "WELVORO_LIVE_SUPERVISOR_RESTART_DELAY_SECONDS";
    public const string MaximumRestartDelaySecondsEnvVar = "WELVORO_LIVE_SUPERVISOR_MAX_RESTART_DELAY_SECONDS";

    public string? RequiredInstanceKey { get; init; }

    public bool RestartOnFailure { get; init; }

    public TimeSpan PollInterval { get; init; }

    public TimeSpan InitialRestartDelay { get; init; }

    public TimeSpan MaximumRestartDelay { get; init; }
}

public sealed record RequiredLiveSessionHealthSnapshot
{
    public bool Enabled { get; init; }

    public bool Healthy { get; init; }

    public string? RequiredInstanceKey { get; init; }

    public string? SessionId { get; init; }

    public string? Status { get; init; }

    public string? LiveInputStatus { get; init; }

    public string? LastDecision { get; init; }

    public bool? ExpectedRunning { get; init; }

    public string? LastError { get; init; }

    public DateTime CheckedAtUtc { get; init; }

    public long RestartAttempts { get; init; }
}

public sealed partial class RequiredLiveSessionSupervisor : BackgroundService
{
    private readonly RequiredLiveSessionSupervisorOptions _options;
    private readonly IRequiredLiveSessionRuntime _runtime;
    private readonly ILogger<RequiredLiveSessionSupervisor> _logger;
    private readonly TimeProvider _timeProvider;
    private RequiredLiveSessionHealthSnapshot _health;
    private TimeSpan _nextRestartDelay;

    private static bool IsRestartableStatus(LiveSessionStatusResponse status)
    {
        // A non-blank Error outranks every later check. A session with Error set is restartable
        // even when its input status is Ready.
        if (!string.IsNullOrWhiteSpace(status.Error))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(status.LastBrokerError))
        {
            return false;
        }

        // These three broker errors are matched by case-insensitive prefix and count as not
        // fixable by a restart.
        if (status.LastBrokerError.StartsWith("Alpaca live state trust is required", StringComparison.OrdinalIgnoreCase)
            || status.LastBrokerError.StartsWith("Interactive Brokers live opportunity frontier construction failed", StringComparison.OrdinalIgnoreCase)
            || status.LastBrokerError.StartsWith("Interactive Brokers live broker-state synchronization failed", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Once only a broker error is left to judge, the input status decides. "Required" and
        // "Ready" mean no restart. Any other value, including null, means restart. For example,
        // broker error "timeout" with input "Stale" returns true, but the same error with input
        // "Ready" returns false.
        if (string.Equals(status.LiveInputStatus, "Required", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return !string.Equals(status.LiveInputStatus, "Ready", StringComparison.OrdinalIgnoreCase);
    }
}
