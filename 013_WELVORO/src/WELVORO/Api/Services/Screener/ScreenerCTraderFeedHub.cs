/*
 * Lazily builds and shares a single cTrader screener session: the first caller acquires a broker
 * client, counts that lease and wraps it in a session, while later callers get the cached one.
 * Creation is serialized by the lifecycle lock, and shared fields are read and written under the
 * gate. ReleaseSessionAsync gives a counted lease back to the live service, and failure paths call
 * it without awaiting.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using WELVORO.CTrader.Api;
using Localization;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services.Screener;

public sealed partial class ScreenerCTraderFeedHub : IDisposable
{
    private readonly LiveTradingService _liveService;
    private readonly LiveVenueConnectionOptions _options;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<ScreenerCTraderFeedHub> _logger;
    private readonly Func<DateTime> _utcNow;
    private readonly TimeSpan _streamFlushInterval;
    private readonly TimeSpan _streamTickCoalesceWindow;
    private int _subscriberCount;
    /// <summary>
    /// Counts broker clients acquired through the live service and not yet released;
    /// ReleaseSessionAsync never lets it go below zero.
    /// </summary>
    private int _clientLeaseCount;
    private LiveScreenerDataSource.CTraderSession? _source;
    private bool _disposed;

    /// <summary>
    /// Returns true with the cached or newly installed session, and false when disposed or when
    /// creation fails. The caller is blocked on the lifecycle lock and on the synchronous acquire.
    /// </summary>
    private bool TryEnsureSource(out LiveScreenerDataSource.CTraderSession? source)
    {
        source = null;
        _lifecycleLock.Wait();
        try
        {
            lock (_gate)
            {
                if (_disposed)
                {
                    return false;
                }
                if (_source != null)
                {
                    source = _source;
                    return true;
                }
            }

            // Acquisition and session construction run outside the gate, which is held only for
            // short field reads and writes.
            LiveScreenerDataSource.CTraderSession session;
            try
            {
                ILiveBrokerClient result = _liveService.AcquireBrokerClientAsync(_options, CancellationToken.None).GetAwaiter().GetResult();
                lock (_gate)
                {
                    _clientLeaseCount++;
                }
                string source2 = _liveService.GetFeedSourceName(_options);
                session = LiveScreenerDataSource.CreateCTraderSession(result, _loggerFactory.CreateLogger<LiveScreenerDataSource>(), _utcNow, _streamFlushInterval, _streamTickCoalesceWindow, forceForwardingTestTicks: false, _liveService, source2);
            }
            catch (CTraderSignInRequiredException ex)
            {
                DateTime now = _utcNow();
                // Sign-in warnings are throttled to one per five minutes; for example, a failure
                // two minutes after the last warning logs nothing.
                if (now - _lastSignInWarningUtc >= TimeSpan.FromMinutes(5))
                {
                    _lastSignInWarningUtc = now;
                    _logger.LogWarning(Messages.ScreenerFeedSignInRequired(), ex.Message);
                }
                _ = ReleaseSessionAsync();
                return false;
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, Messages.ScreenerFeedStartFailed());
                _ = ReleaseSessionAsync();
                return false;
            }

            // The fields are checked again under the gate because _disposed or _source may have
            // changed while the gate was not held.
            bool installed = false;
            lock (_gate)
            {
                if (!_disposed && _source == null)
                {
                    _source = session;
                    source = _source;
                    installed = true;
                }
            }
            if (installed)
            {
                return true;
            }

            // A session that could not be installed is disposed and its lease returned, but a
            // source installed meanwhile is still handed back.
            session.Dispose();
            _ = ReleaseSessionAsync();
            lock (_gate)
            {
                if (_source != null)
                {
                    source = _source;
                    return true;
                }
            }
            return false;
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    private async Task ReleaseSessionAsync()
    {
        lock (_gate)
        {
            // A zero count means there is no lease to give back, so the live service is not
            // called.
            if (_clientLeaseCount <= 0)
            {
                return;
            }
            _clientLeaseCount--;
        }
        try
        {
            await _liveService.ReleaseBrokerClientAsync(_options).ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (Exception ex)
        {
            // Release errors are only logged at debug level and not rethrown, since callers
            // discard the task.
            _logger.LogDebug(ex, Messages.ScreenerFeedReleaseFailed());
        }
    }
}
