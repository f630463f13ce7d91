using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// A running batch of backtests, as BatchBacktestService reads it: its items (guarded by
/// SyncRoot), its state, its cancellation and the task that runs it.
/// </summary>
public sealed class BatchBacktestJob : IDisposable
{
    private readonly CancellationTokenSource cancellation = new();
    private readonly TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public BatchBacktestJob(string batchId, string? batchName, int maxConcurrentBacktests, List<BacktestJobRecord> items)
    {
        BatchId = batchId;
        BatchName = batchName;
        MaxConcurrentBacktests = maxConcurrentBacktests;
        Items = items;
    }

    public string BatchId { get; }
    public string? BatchName { get; }
    public int MaxConcurrentBacktests { get; }
    public List<BacktestJobRecord> Items { get; }
    public object SyncRoot { get; } = new();
    public DateTime StartedAt { get; } = DateTime.UtcNow;
    public DateTime? CompletedAt { get; set; }
    public BatchBacktestStatus Status { get; set; } = BatchBacktestStatus.Queued;
    public string? Error { get; set; }
    public Task ExecutionTask { get; set; } = Task.CompletedTask;

    /// <summary>Completes once the batch has reached its terminal state.</summary>
    public Task Completion => completion.Task;

    public CancellationToken CancellationToken => cancellation.Token;

    public void RequestCancellation()
    {
        try
        {
            cancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The batch has already been disposed; there is nothing left to stop.
        }
    }

    public void Complete() => completion.TrySetResult();

    public void Dispose() => cancellation.Dispose();
}
