/*
 * Declares the environment variable that names a required-instances file, a health snapshot
 * record, and a background service that keeps one replica supervisor per required live session
 * key. SyncManagedReplicas reconciles the replica dictionary against the configured key list. Keys
 * no longer configured are removed and disposed. New keys get a supervisor built from the
 * service's restart and polling options, shared runtime, own logger and time provider. Keys
 * already present keep their existing replica untouched.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial record RequiredLiveSessionsSupervisorOptions
{
    public const string RequiredInstancesFileEnvVar = "WELVORO_LIVE_REQUIRED_INSTANCES_FILE";
    private const int PortNumberMaxInclusive = 65536;
}

/// <summary>
/// Carries separate alive, ready and healthy flags with a status text, the managed and configured
/// session counts, per-session detail, and the check time both as a DateTime and as Unix
/// milliseconds.
/// </summary>
public sealed record RequiredLiveSessionsHealthSnapshot(
    bool IsAlive,
    bool IsReady,
    bool IsHealthy,
    string Status,
    int ManagedCount,
    int ConfiguredCount,
    IReadOnlyList<RequiredLiveSessionHealthSnapshot> Sessions,
    DateTime CheckedAtUtc,
    long CheckedAtUnixTimeMilliseconds);

public sealed partial class RequiredLiveSessionsSupervisor : BackgroundService
{
    private readonly RequiredLiveSessionsSupervisorOptions _options;
    private readonly IRequiredLiveSessionRuntime _runtime;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<RequiredLiveSessionsSupervisor> _logger;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Not readonly, so this field can be replaced with a newer snapshot.
    /// </summary>
    private RequiredLiveSessionsHealthSnapshot _latestHealth;

    private void SyncManagedReplicas(IReadOnlyList<string> configuredSessionIds)
    {
        // Ordinal comparison makes key matching case-sensitive, so "A" and "a" count as different
        // sessions.
        var desiredIds = configuredSessionIds.ToHashSet(StringComparer.Ordinal);
        // The array is built before any removal because the dictionary cannot be modified while
        // its keys are being enumerated.
        var removedIds = _replicasByRequiredKey.Keys.Where(id => !desiredIds.Contains(id)).ToArray();
        for (var i = 0; i < removedIds.Length; i++)
        {
            var requiredInstanceKey = removedIds[i];
            var removed = _replicasByRequiredKey[requiredInstanceKey];
            // The entry leaves the dictionary before Dispose, so a throwing Dispose does not leave
            // a disposed replica still registered.
            _replicasByRequiredKey.Remove(requiredInstanceKey);
            removed.Dispose();
            _logger.LogInformation(
                "Removing required-live replica for '{RequiredInstanceKey}'; it will fail health until it is configured again.",
                requiredInstanceKey);
        }

        // With existing keys {a, b} and configured [b, c, c], a was dropped above, b is skipped
        // here, and c is added once, since the second c then hits ContainsKey.
        foreach (var requiredInstanceKey in configuredSessionIds)
        {
            if (_replicasByRequiredKey.ContainsKey(requiredInstanceKey))
                continue;
            // Each replica receives only its own key plus copies of the shared restart and poll
            // settings, and gets its own typed logger.
            _replicasByRequiredKey[requiredInstanceKey] = new RequiredLiveSessionSupervisor(
                new RequiredLiveSessionSupervisorOptions
                {
                    RequiredInstanceKey = requiredInstanceKey,
                    RestartOnFailure = _options.RestartOnFailure,
                    PollInterval = _options.PollInterval,
                    InitialRestartDelay = _options.InitialRestartDelay,
                    MaximumRestartDelay = _options.MaximumRestartDelay
                },
                _runtime,
                _loggerFactory.CreateLogger<RequiredLiveSessionSupervisor>(),
                _timeProvider);
            _logger.LogInformation(
                "Adding required-live replica for '{RequiredInstanceKey}'.",
                requiredInstanceKey);
        }
    }
}
