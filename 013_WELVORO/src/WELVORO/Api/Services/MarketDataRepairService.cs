/*
 * Runs market data repair jobs from a MarketDataRepairJobStore in the background. Start passes the
 * repair, verify and optional startup-activity callbacks to a single RunAsync task, and it may
 * succeed only once per instance and never after disposal.
 */
using Analytics.Series;

namespace WELVORO.Api.Services;

public sealed partial class MarketDataRepairService : IDisposable, IAsyncDisposable
{
    private static readonly TimeSpan PollInterval;
    private static readonly TimeSpan LeaseDuration;

    private readonly MarketDataRepairJobStore _store;
    private readonly Action<Exception> _onError;
    private readonly Func<DateTime> _clock;
    private bool _started;
    private bool _disposed;

    public void Start(
        Func<MarketDataRepairRequest, CancellationToken, Task<MarketDataRepairResult>> repair,
        Func<MarketDataRepairRequest, CancellationToken, Task<bool>> verify,
        Func<string, bool>? startupActive = null)
    {
        ArgumentNullException.ThrowIfNull(repair);
        ArgumentNullException.ThrowIfNull(verify);

        // The disposed and started checks and the launch of the task happen under one lock, so two
        // concurrent Start calls cannot both get past the checks.
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            if (_started)
                throw new InvalidOperationException("The market data repair service has already been started.");

            _started = true;
            _runTask = Task.Run(() => RunAsync(repair, verify, startupActive));
        }
    }
}
