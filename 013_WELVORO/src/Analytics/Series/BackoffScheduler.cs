/*
 * Works out how long to wait before the next retry. TryCancel advances the observed network
 * generation and, once the restart cooldown has passed since the last transition, marks a restart
 * as pending and cancels the cooldown timer. After either of these, NextDelay returns zero until
 * the state is reset. Otherwise NextDelay steps through _retryBackoffs while online and uses the
 * caller's fallback while offline. All state is read and written under _gate.
 */
namespace Analytics.Series;

internal sealed partial class BackoffScheduler
{
    private readonly Func<DateTime> _nowUtc;
    private CancellationTokenSource? _cooldownTimer;
    private DateTime _lastTransitionAtUtc;
    private long _observedNetworkGeneration;
    private long _reportedNetworkGeneration;
    private bool _restartPending;
    private int _retryBackoffIndex;
    private bool _retryRequested;

    public bool TryCancel()
    {
        bool result;
        CancellationTokenSource? pendingRetry = null;
        lock (_gate)
        {
            // Each call advances the observed generation, so NextDelay keeps returning zero until
            // _reportedNetworkGeneration catches up.
            _observedNetworkGeneration++;
            CancellationTokenSource? current = _cooldownTimer;
            if (current is not null && _nowUtc() - _lastTransitionAtUtc >= _restartCooldown)
            {
                _restartPending = true;
                pendingRetry = current;
            }

            // True whenever a retry was requested or a timer exists, even if the cooldown has not
            // passed and nothing was cancelled.
            result = _retryRequested || _cooldownTimer is not null;
        }

        try
        {
            // Cancelled outside the lock so that token callbacks don't run while _gate is held; a
            // timer that is already disposed is ignored.
            pendingRetry?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        return result;
    }

    public TimeSpan NextDelay(bool networkOnline, TimeSpan fallbackDelay)
    {
        lock (_gate)
        {
            _retryRequested = true;

            if (_observedNetworkGeneration != _reportedNetworkGeneration)
            {
                return TimeSpan.Zero;
            }

            if (_restartPending)
            {
                return TimeSpan.Zero;
            }

            if (networkOnline)
            {
                // The index is clamped: with three entries, the fourth and later calls all return
                // the third delay.
                TimeSpan delay = _retryBackoffs[Math.Min(_retryBackoffIndex, _retryBackoffs.Length - 1)];
                _retryBackoffIndex++;
                return delay;
            }

            return fallbackDelay;
        }
    }
}
