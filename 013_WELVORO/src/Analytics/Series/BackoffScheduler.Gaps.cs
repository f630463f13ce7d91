namespace Analytics.Series;

/// <summary>The lock, cooldown and backoff steps that TryCancel and NextDelay read.</summary>
internal sealed partial class BackoffScheduler
{
    private readonly object _gate = new();
    private readonly TimeSpan _restartCooldown = TimeSpan.FromSeconds(30);
    private readonly TimeSpan[] _retryBackoffs = [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15)];

    public BackoffScheduler(Func<DateTime>? nowUtc = null)
    {
        _nowUtc = nowUtc ?? (() => DateTime.UtcNow);
    }
}
