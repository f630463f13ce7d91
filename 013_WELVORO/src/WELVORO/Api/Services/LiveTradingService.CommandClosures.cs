/*
 * Nested helper classes of the live trading service each carry state for one callback or check
 * that the service hands off. They cover a guarded async callback, a check for forced flatten or
 * close, a filter for orders during a manual override, a per-symbol data loader lookup, a
 * corporate-action sync, and a delayed start of a session's manual command queue. Each reads the
 * service and session fields it is given and returns a result or logs a failure.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Massive;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, WELVORO.Api.Services.Notifications.INotificationActionExecutor
{
    private sealed partial class AsyncContainer
    {
        /// <summary>
        /// Any exception from the callback is logged as a warning with the session id and not
        /// rethrown, so the returned task does not fault.
        /// </summary>
        internal async Task InvokeGuardedAsync()
        {
            try
            {
                await Callback(Argument).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Service.Logger.LogWarning(ex, Localization.Messages.Fee(), Session.Id);
            }
        }
    }

    private sealed class SessionHealthChecker
    {
        public bool ForceFlatten;
        public bool ForceClose;
        public bool IsDisabled;
        public IReadOnlyDictionary<string, LiveFlattenStrategyChoice> StrategyChoices;
        public HashSet<long> TrackedOrderIds;
        public Func<LiveSessionEntry, bool> InstrumentFilter;

        /// <summary>
        /// Returns false unless a flatten or close is forced. When the session is not disabled,
        /// every session counts. Otherwise a session counts only if it is stopped or in error, if
        /// it is remote with a missing mode or one older than the cutoff, or if it is local with no
        /// connected broker client.
        /// </summary>
        internal bool IsSessionUnhealthy(LiveSessionEntry s)
        {
            if (!(ForceFlatten | ForceClose))
            {
                return false;
            }

            if (!IsDisabled)
            {
                return true;
            }

            if (s.Status is LiveSessionStatus.Stopped or LiveSessionStatus.Error)
            {
                return true;
            }

            if (s.IsRemote)
            {
                // The cutoff is 30 seconds: a mode measured 45 seconds ago counts as stale and
                // returns true.
                return s.CurrentMode is null || s.CurrentMode.MeasuredUtc < DateTime.UtcNow.AddSeconds(-30d);
            }

            var brokerClient = s.BrokerClient;
            return brokerClient is null || !brokerClient.IsConnected;
        }
    }

    private sealed class OverrideOrderMatcher
    {
        public LiveManualOverrideRequest Request;
        public string TargetSymbol;

        /// <summary>
        /// An order matches only if it has a positive broker id and is not the override's own
        /// target. It must also be working, come from the expected source, have an order type
        /// without the excluded text, and have the target symbol, compared ignoring case.
        /// </summary>
        internal bool MatchesOverrideOrder(LiveOrderDto order)
        {
            var brokerOrderId = order.BrokerOrderId;
            if (!brokerOrderId.HasValue || brokerOrderId.Value <= 0L)
            {
                return false;
            }

            if (brokerOrderId == Request.TargetOrderId)
            {
                return false;
            }

            if (!IsWorkingOrder(order))
            {
                return false;
            }

            if (!string.Equals(order.Source, Localization.Messages.DIV(), StringComparison.Ordinal))
            {
                return false;
            }

            if (order.OrderType.Contains(Localization.Messages.aqY(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return string.Equals(order.Symbol, TargetSymbol, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class DataLoaderResolver
    {
        public LiveSessionEntry Context;
        public IDataLoader DefaultLoader;
        public Dictionary<LiveSessionEntry, IDataLoader> LoadersByInstrument;

        /// <summary>
        /// Falls back to the default loader for the engine symbol, or for a symbol without identity
        /// whose provider symbol matches the session's. It also falls back when no execution
        /// instrument matches. SingleOrDefault throws if several instruments match, and the indexer
        /// throws if the matched instrument has no loader.
        /// </summary>
        internal IDataLoader ResolveDataLoader(Symbol symbol)
        {
            var binding = new SymbolBinding { Symbol = symbol };
            if (symbol == Context.EngineSymbol)
            {
                return DefaultLoader;
            }

            var identity = symbol.EngineIdentity;
            if (!identity.HasValue && symbol.ToProviderSymbol() == Context.Symbol.ToProviderSymbol())
            {
                return DefaultLoader;
            }

            var instrument = Context.ExecutionInstruments.Values.SingleOrDefault(binding.Matches);
            if (instrument == null)
            {
                return DefaultLoader;
            }

            return LoadersByInstrument[instrument];
        }
    }

    private sealed partial class CorporateActionSyncer
    {
        internal async Task SyncCorporateActionsAsync(string ticker, DateOnly fromDate, CancellationToken cancellationToken)
        {
            var nowUtc = DateTime.UtcNow;
            // With a delayed live feed, the as-of time is the feed's delayed clock rather than the
            // current time.
            var asOfUtc = MassiveConfig.UsesDelayedLiveWebSocket(null)
                ? MassiveConfig.GetWebSocketFeedTimeUtc(nowUtc)
                : nowUtc;

            // The data service is disposed as soon as the sync returns.
            using var dataService = new MassiveDataService(
                MassiveConfig,
                Service.TradingConfiguration.DataFolder,
                Service.LoggerFactory);
            await dataService.EnsureCorporateActionsAsync(ticker, fromDate, asOfUtc, Target, cancellationToken, null)
                .ConfigureAwait(false);
        }
    }

    private sealed partial class FeedWatchdog
    {
        /// <summary>
        /// The wait is skipped when Delay is zero or negative. If the session token cancels during
        /// the wait, the retry count is reset and the queue never starts.
        /// </summary>
        internal async Task RunAsync()
        {
            try
            {
                if (Delay > TimeSpan.Zero)
                {
                    await Task.Delay(Delay, Session.Cts.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                Volatile.Write(ref Session.RetryAttempts, 0);
                return;
            }

            try
            {
                // Run is called without awaiting, so only exceptions thrown while starting it
                // reach the debug log below.
                Session.ManualCommandQueue.Run(
                    Session.Cts.Token,
                    ExecuteCommandAsync,
                    OnCommandCompleted,
                    OnCommandFailed);
            }
            catch (Exception ex)
            {
                // Volatile.Write makes the reset retry count visible to other threads reading it.
                Volatile.Write(ref Session.RetryAttempts, 0);
                Service.Logger.LogDebug(ex, Localization.Messages.Fei(), Session.Id);
            }
        }
    }
}
