/*
 * Keeps one required live session running. A polling loop asks the runtime for its sessions, picks
 * the newest one with the configured instance key, and either leaves it alone, holds it, waits out
 * a backoff or starts it again. Two fields carry restart timing from one pass to the next:
 * _restartNotBeforeUtc blocks a new start until the current delay has passed, and
 * _nextRestartDelay doubles after each start up to the maximum. The delay goes back to the initial
 * value as soon as a healthy session is seen. Each pass publishes a whole new health snapshot with
 * a volatile write, so Health readers always see a complete snapshot.
 */
using WELVORO.Api.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>
/// The supervisor's construction and run: every poll it looks for the running session of its
/// required instance key, starts one when none runs, and restarts a failed one (when its options
/// allow) after a delay that doubles up to the maximum.
/// </summary>
public sealed partial class RequiredLiveSessionSupervisor
{
    /// <summary>
    /// Used when the options give a zero or negative poll interval.
    /// </summary>
    private static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Counts every start attempt for the life of the instance and is never reset, even after
    /// recovery; it is read with Interlocked when copied into a snapshot.
    /// </summary>
    private long _restartAttempts;
    /// <summary>
    /// The earliest time another restart of an existing session may be tried; null means no backoff
    /// is pending.
    /// </summary>
    private DateTime? _restartNotBeforeUtc;

    public RequiredLiveSessionSupervisor(
        RequiredLiveSessionSupervisorOptions options,
        IRequiredLiveSessionRuntime runtime,
        ILogger<RequiredLiveSessionSupervisor> logger,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(runtime);
        ArgumentNullException.ThrowIfNull(logger);
        _options = options;
        _runtime = runtime;
        _logger = logger;
        // An injected TimeProvider drives both the poll delay and the backoff clock, so tests can
        // move time forward instead of waiting.
        _timeProvider = timeProvider ?? TimeProvider.System;
        _nextRestartDelay = options.InitialRestartDelay;
        _health = new RequiredLiveSessionHealthSnapshot
        {
            Enabled = !string.IsNullOrWhiteSpace(options.RequiredInstanceKey),
            RequiredInstanceKey = options.RequiredInstanceKey,
            CheckedAtUtc = UtcNow
        };
    }

    /// <summary>The result of the latest check.</summary>
    public RequiredLiveSessionHealthSnapshot Health => Volatile.Read(ref _health);

    private DateTime UtcNow => _timeProvider.GetUtcNow().UtcDateTime;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // With no key the loop ends at once, and the snapshot stays at its initial state with
        // Enabled false.
        if (string.IsNullOrWhiteSpace(_options.RequiredInstanceKey))
            return;

        var poll = _options.PollInterval > TimeSpan.Zero ? _options.PollInterval : DefaultPollInterval;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The check runs before the first delay, so a missing session is started at
                // startup rather than one poll later.
                await CheckAsync(stoppingToken).ConfigureAwait(false);
                await Task.Delay(poll, _timeProvider, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Only cancellation caused by shutdown ends the loop; CheckAsync records other
                // errors in the snapshot instead of throwing them.
                return;
            }
        }
    }

    /// <summary>One supervision pass; a failure is kept in the health snapshot, not thrown.</summary>
    internal async Task CheckAsync(CancellationToken ct)
    {
        var key = _options.RequiredInstanceKey;
        if (string.IsNullOrWhiteSpace(key))
            return;

        try
        {
            var sessions = await _runtime.GetSessionsAsync(ct).ConfigureAwait(false);
            // The newest session of the key decides.
            var session = sessions
                .Where(s => string.Equals(s.InstanceKey, key, StringComparison.Ordinal))
                .OrderByDescending(s => s.StartedAt)
                .FirstOrDefault();

            // An active status with no error resets the backoff, so the next failure starts again
            // from the initial delay.
            if (session is not null && IsActiveStatus(session.Status) && string.IsNullOrWhiteSpace(session.Error))
            {
                _nextRestartDelay = _options.InitialRestartDelay;
                _restartNotBeforeUtc = null;
                SetHealth(session, healthy: true, "Running", null);
                return;
            }

            // An active session that reports an error goes on to the restart path only when
            // restarts are enabled and IsRestartableStatus allows it.
            if (session is not null && IsActiveStatus(session.Status))
            {
                // Still running but reporting an error: restart only when allowed and restartable.
                if (!_options.RestartOnFailure || !IsRestartableStatus(session))
                {
                    SetHealth(session, healthy: false, "Wait", session.Error ?? session.LastBrokerError);
                    return;
                }
            }
            else if (session is not null && (!_options.RestartOnFailure || !IsRestartableStatus(session)))
            {
                // An inactive session that may not be restarted is left as it is and reported as
                // Hold; a missing session skips every branch here and always goes on to a start.
                SetHealth(session, healthy: false, "Hold", session.Error ?? session.LastBrokerError);
                return;
            }

            var now = UtcNow;
            // Backoff applies only when a session exists; with no session a start is tried on
            // every pass. Example: with an initial delay of 1 s and a maximum of 8 s, the starts
            // are at least 1, 2, 4, 8 and 8 s apart, rounded up to the poll interval.
            if (session is not null && _restartNotBeforeUtc is { } notBefore && now < notBefore)
            {
                SetHealth(session, healthy: false, "Backoff", session.Error ?? session.LastBrokerError);
                return;
            }

            Interlocked.Increment(ref _restartAttempts);
            // A null session id means there is nothing to replace. A null result, meaning the key
            // has no saved request, still counts as an attempt and still sets the not-before time.
            var started = await _runtime.StartSessionAsync(session?.Id, key, ct).ConfigureAwait(false);
            // The wait is set from the delay before it doubles, so the first gap is exactly the
            // initial delay.
            _restartNotBeforeUtc = now + _nextRestartDelay;
            // Math.Max keeps a zero initial delay from staying zero forever: it becomes 2 ticks,
            // then 4, and so on. A zero or negative maximum means the delay has no cap.
            var doubled = TimeSpan.FromTicks(Math.Max(_nextRestartDelay.Ticks, 1) * 2);
            _nextRestartDelay = _options.MaximumRestartDelay > TimeSpan.Zero && doubled > _options.MaximumRestartDelay
                ? _options.MaximumRestartDelay
                : doubled;
            _logger.LogInformation(
                "Required live session '{RequiredInstanceKey}' started ({SessionId}); next restart no sooner than {NotBefore}.",
                key, started?.Id, _restartNotBeforeUtc);
            // A start is never reported as healthy; the snapshot turns healthy only on a later
            // pass that finds the session active and error-free.
            SetHealth(session, healthy: false, started is null ? "NoSavedRequest" : "Start",
                started is null ? "No saved session request for the required instance key." : null,
                started?.Id);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Required live session check failed for '{RequiredInstanceKey}'.", key);
            // A failed pass keeps the session fields of the previous snapshot and changes only the
            // health flag, the error message and the time.
            Volatile.Write(ref _health, Health with { Healthy = false, LastError = ex.Message, CheckedAtUtc = UtcNow });
        }
    }

    /// <summary>
    /// Statuses are compared exactly and case-sensitively; any other value, including null, counts
    /// as inactive.
    /// </summary>
    private static bool IsActiveStatus(string? status) =>
        status is "Starting" or "WarmingUp" or "Ready" or "Running" or "RemoteRunning";

    private void SetHealth(LiveSessionStatusResponse? session, bool healthy, string decision, string? error, string? sessionId = null)
    {
        // Every call builds a new snapshot instead of changing the old one. ExpectedRunning is
        // always true because this method is reached only when a key is set.
        Volatile.Write(ref _health, new RequiredLiveSessionHealthSnapshot
        {
            Enabled = true,
            Healthy = healthy,
            RequiredInstanceKey = _options.RequiredInstanceKey,
            SessionId = sessionId ?? session?.Id,
            Status = session?.Status,
            LiveInputStatus = session?.LiveInputStatus,
            LastDecision = decision,
            ExpectedRunning = true,
            LastError = error,
            CheckedAtUtc = UtcNow,
            RestartAttempts = Interlocked.Read(ref _restartAttempts)
        });
    }
}
