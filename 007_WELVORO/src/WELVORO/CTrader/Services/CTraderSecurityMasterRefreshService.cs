using WELVORO.CTrader.Download;

namespace WELVORO.CTrader.Services;

/// <summary>
/// One security-master refresh per market at a time: the shared data service and every
/// per-account data service made by the account factory hand their refresh here, so two
/// requests for the same market do not write its reference files at once.
/// </summary>
public sealed class CTraderSecurityMasterRefreshService
{
    private readonly Dictionary<string, SemaphoreSlim> _gates = new(StringComparer.OrdinalIgnoreCase);

    public async Task<SecurityMasterResult> RefreshAsync(
        string marketIdentifier,
        Func<CancellationToken, Task<SecurityMasterResult>> refresh,
        CancellationToken cancellationToken = default)
    {
        SemaphoreSlim gate;
        lock (_gates)
        {
            if (!_gates.TryGetValue(marketIdentifier, out gate!))
                _gates[marketIdentifier] = gate = new SemaphoreSlim(1, 1);
        }

        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await refresh(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }
}
