namespace WELVORO.Api.Services;

public sealed partial class OptimizationService
{
    /// <summary>The tracked job with this id, or null once it is unknown or shutdown cleared it.</summary>
    public OptimizationJob? GetJob(string optimizationId) =>
        _jobs.TryGetValue(optimizationId, out var job) ? job : null;

    /// <summary>A snapshot of every tracked job.</summary>
    public IReadOnlyList<OptimizationJob> GetAllJobs() => _jobs.Values.ToArray();

    /// <summary>
    /// Starts shutdown once: starting jobs are drained, every job is cancelled, completed and
    /// released. Later calls wait on the same shutdown.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        lock (_lifecycleSync)
        {
            if (Interlocked.Exchange(ref _isDisposed, 1) == 0)
            {
                if (_startingJobTasks.Count == 0)
                    _startingJobsDrained.TrySetResult();
                _shutdownTask = ShutdownAsync();
            }
        }
        return new ValueTask(_shutdownTask!);
    }

    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();
}
