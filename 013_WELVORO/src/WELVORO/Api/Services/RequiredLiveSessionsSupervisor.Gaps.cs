/*
 * Supervises every required live session named in a file. Each pass reads the file again and lets
 * SyncManagedReplicas match the per-key RequiredLiveSessionSupervisor replicas to the keys it
 * read. It then runs each replica's check in turn and combines their snapshots into one aggregate,
 * which is published with a volatile write. The options record holds the shared poll and restart
 * settings.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial record RequiredLiveSessionsSupervisorOptions
{
    /// <summary>The file naming the required instance keys, one a line; null supervises none.</summary>
    public string? RequiredInstancesFile { get; init; }

    public bool RestartOnFailure { get; init; }

    public TimeSpan PollInterval { get; init; }

    public TimeSpan InitialRestartDelay { get; init; }

    public TimeSpan MaximumRestartDelay { get; init; }
}

/// <summary>
/// The supervisor of every required instance: each poll re-reads the instance file, keeps one
/// <see cref="RequiredLiveSessionSupervisor"/> replica a key, lets each check its session, and
/// sums their health.
/// </summary>
public sealed partial class RequiredLiveSessionsSupervisor
{
    private static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Keys are compared ordinally, matching the distinct-line rule of the file reader, so "A" and
    /// "a" get separate replicas.
    /// </summary>
    private readonly Dictionary<string, RequiredLiveSessionSupervisor> _replicasByRequiredKey = new(StringComparer.Ordinal);

    public RequiredLiveSessionsSupervisor(
        RequiredLiveSessionsSupervisorOptions options,
        IRequiredLiveSessionRuntime runtime,
        ILoggerFactory loggerFactory,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(runtime);
        ArgumentNullException.ThrowIfNull(loggerFactory);
        _options = options;
        _runtime = runtime;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<RequiredLiveSessionsSupervisor>();
        _timeProvider = timeProvider ?? TimeProvider.System;
        // Before the first pass the aggregate is built from no sessions, so it reads as healthy
        // with zero counts.
        _latestHealth = BuildHealth([]);
    }

    /// <summary>The health of the latest pass.</summary>
    public RequiredLiveSessionsHealthSnapshot LatestHealth => Volatile.Read(ref _latestHealth);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A zero or negative interval falls back to 5 s.
        var poll = _options.PollInterval > TimeSpan.Zero ? _options.PollInterval : DefaultPollInterval;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await CheckAsync(stoppingToken).ConfigureAwait(false);
                await Task.Delay(poll, _timeProvider, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
        }
    }

    internal async Task CheckAsync(CancellationToken ct)
    {
        // Reading the file before syncing means keys added to or removed from it take effect on
        // the next pass, without a restart.
        SyncManagedReplicas(ReadConfiguredSessionIds());
        // Replicas are checked one after another over a copy of the values. Each replica's
        // CheckAsync keeps its ordinary failures in its own snapshot, so one failing key does not
        // stop the others.
        foreach (var replica in _replicasByRequiredKey.Values.ToList())
            await replica.CheckAsync(ct).ConfigureAwait(false);
        Volatile.Write(ref _latestHealth, BuildHealth(_replicasByRequiredKey.Values.Select(r => r.Health).ToList()));
    }

    /// <summary>The distinct non-blank lines of the instance file; none when it is unset or missing.</summary>
    private IReadOnlyList<string> ReadConfiguredSessionIds()
    {
        var path = _options.RequiredInstancesFile;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return [];
        try
        {
            // Lines are trimmed first, so an indented "#" line is still skipped and padded copies
            // of the same key count as duplicates.
            return File.ReadAllLines(path)
                .Select(line => line.Trim())
                .Where(line => line.Length > 0 && !line.StartsWith('#'))
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }
        catch (IOException ex)
        {
            // An unreadable file keeps the replicas of the last read.
            _logger.LogWarning(ex, "Could not read the required live instances file {Path}.", path);
            return _replicasByRequiredKey.Keys.ToList();
        }
    }

    private RequiredLiveSessionsHealthSnapshot BuildHealth(IReadOnlyList<RequiredLiveSessionHealthSnapshot> sessions)
    {
        var now = _timeProvider.GetUtcNow();
        // All over an empty list is true, so with no configured keys the aggregate is Healthy.
        // Example: three replicas with two healthy give ManagedCount 2, ConfiguredCount 3 and
        // Status Unhealthy.
        var healthy = sessions.All(s => s.Healthy);
        return new RequiredLiveSessionsHealthSnapshot(
            IsAlive: true,
            IsReady: healthy,
            IsHealthy: healthy,
            Status: healthy ? "Healthy" : "Unhealthy",
            ManagedCount: sessions.Count(s => s.Healthy),
            ConfiguredCount: sessions.Count,
            Sessions: sessions,
            CheckedAtUtc: now.UtcDateTime,
            CheckedAtUnixTimeMilliseconds: now.ToUnixTimeMilliseconds());
    }

    public override void Dispose()
    {
        // Replicas are disposed before the base; clearing the map keeps a second Dispose from
        // disposing them again.
        foreach (var replica in _replicasByRequiredKey.Values)
            replica.Dispose();
        _replicasByRequiredKey.Clear();
        base.Dispose();
    }
}
