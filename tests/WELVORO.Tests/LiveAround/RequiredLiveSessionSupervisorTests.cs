/*
 * Drives the required-session supervisor with a runtime that reports a fixed list of sessions and
 * records restart calls. The test calls CheckAsync directly and reads the supervisor's health
 * afterwards. The one-minute initial delay keeps a second check inside the backoff window.
 */
using Microsoft.Extensions.Logging.Abstractions;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using Xunit;

namespace WELVORO.Tests.LiveAround;

public sealed class RequiredLiveSessionSupervisorTests
{
    /// <summary>
    /// Returns the given sessions on every query and records the stale session id of each start
    /// request; every start answers with id "new".
    /// </summary>
    private sealed class Runtime(params LiveSessionStatusResponse[] sessions) : IRequiredLiveSessionRuntime
    {
        public List<string?> Starts { get; } = [];

        public Task<IReadOnlyList<LiveSessionStatusResponse>> GetSessionsAsync(CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<LiveSessionStatusResponse>>(sessions);

        public Task<LiveSessionStartResponse?> StartSessionAsync(string? staleSessionId, string requiredInstanceKey, CancellationToken ct)
        {
            Starts.Add(staleSessionId);
            return Task.FromResult<LiveSessionStartResponse?>(new LiveSessionStartResponse { Id = "new" });
        }
    }

    /// <summary>
    /// The supervisor watches instance key "k", restarts on failure, and waits one minute before
    /// the first restart.
    /// </summary>
    private static RequiredLiveSessionSupervisor Supervisor(Runtime runtime) => new(
        new RequiredLiveSessionSupervisorOptions { RequiredInstanceKey = "k", RestartOnFailure = true, InitialRestartDelay = TimeSpan.FromMinutes(1) },
        runtime,
        NullLogger<RequiredLiveSessionSupervisor>.Instance);

    /// <summary>
    /// A failed session is restarted once and then waits out the restart delay; a failure the
    /// rules name as final (Alpaca state trust) is held, not restarted; a running one is healthy.
    /// </summary>
    [Fact]
    public async Task Failed_sessions_restart_with_backoff_and_final_broker_failures_are_held()
    {
        var failed = new Runtime(new LiveSessionStatusResponse { Id = "s1", InstanceKey = "k", Status = "Failed", Error = "boom" });
        var supervisor = Supervisor(failed);
        // The first check restarts s1. The runtime still reports s1 as failed, so the second check
        // falls inside the one-minute delay and backs off instead of restarting again.
        await supervisor.CheckAsync(CancellationToken.None);
        await supervisor.CheckAsync(CancellationToken.None);
        Assert.Equal(["s1"], failed.Starts);
        Assert.Equal("Backoff", supervisor.Health.LastDecision);
        Assert.Equal(1, supervisor.Health.RestartAttempts);

        // The broker error text marks this failure as final, so the supervisor holds and starts
        // nothing.
        var held = new Runtime(new LiveSessionStatusResponse { Id = "s2", InstanceKey = "k", Status = "Failed", LastBrokerError = "Alpaca live state trust is required here" });
        var heldSupervisor = Supervisor(held);
        await heldSupervisor.CheckAsync(CancellationToken.None);
        Assert.Empty(held.Starts);
        Assert.Equal("Hold", heldSupervisor.Health.LastDecision);

        var running = Supervisor(new Runtime(new LiveSessionStatusResponse { Id = "s3", InstanceKey = "k", Status = "Running" }));
        await running.CheckAsync(CancellationToken.None);
        // A running session needs no restart and reports healthy.
        Assert.True(running.Health.Healthy);
    }
}
