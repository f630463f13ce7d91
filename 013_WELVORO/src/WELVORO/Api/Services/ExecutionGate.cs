namespace WELVORO.Api.Services;

/// <summary>
/// A gate that one kind of execution passes through (the optimization service's runs, the remote
/// tracker's plug-in preparation). Its holders declare it; work passes it one at a time.
/// </summary>
internal sealed class ExecutionGate
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Runs the work on the thread pool once every earlier holder has left the gate.</summary>
    public async Task RunAsync(Action work)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await Task.Run(work).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }
}
