/*
 * Loads chart bars for a live session and polls until a session's stop-loss and take-profit reach
 * expected values. Bar loading returns an empty result for internal broker symbol keys; otherwise
 * it builds a request, optionally handing over a startup bar series held in the session, and
 * passes it to the broker gateway. The protection wait reads levels either from the engine's
 * orders or from broker reconciliation, retrying every 200 ms until the AutoRollRetryDelay window
 * ends.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Engine;
using Backtesting;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    private async Task<LiveSessionChartBarsResponse> LoadSessionChartBarsAsync(
        LiveSessionEntry session,
        bool useStartupHistory,
        DateTime fromUtc,
        int barCount,
        CancellationToken cancellationToken)
    {
        // Internal symbol keys never reach the gateway; the caller gets an empty bar list with
        // HasMoreBefore false.
        if (BrokerSymbolKeys.IsInternalBrokerSymbolKey(session.Request.Symbol))
        {
            Logger.LogWarning(Localization.Messages.InternalSymbolChartBarsSkipped(), session.Id, session.Request.Symbol);
            return new LiveSessionChartBarsResponse
            {
                Bars = new List<BarDto>(),
                HasMoreBefore = false
            };
        }

        BarSeriesKey? startupSeries = null;
        // The startup series is used only when the startup-history task finished successfully with
        // a true result.
        if (useStartupHistory
            && session.ManualChartStartupHistoryReady.Task.IsCompletedSuccessfully
            && session.ManualChartStartupHistoryReady.Task.Result)
        {
            // Interlocked.Exchange takes the stored series and clears the field in one step, so
            // only one caller receives it and later calls pass null.
            startupSeries = Interlocked.Exchange(ref session.PublicQuote, null);
        }

        return await brokerGateway.LoadChartBarsAsync(
            BuildChartBarsRequest(session, useStartupHistory, useStartupHistory, startupSeries),
            fromUtc,
            barCount,
            (IWarmupCoverage)new BarHistoryLoader(this, session),
            cancellationToken).ConfigureAwait(false);
    }

    private async Task<bool> WaitForProtectionLevelsAsync(
        LiveSessionEntry session,
        decimal? expectedStopLoss,
        decimal? expectedTakeProfit)
    {
        // The loop returns true as soon as the levels match, or false once this deadline passes.
        var deadline = DateTime.UtcNow + AutoRollRetryDelay;
        while (DateTime.UtcNow < deadline)
        {
            BacktestEngine? engine = null;
            // Engine levels are read only when the session does not use broker protection levels;
            // if the session has no engine, the broker branch runs instead.
            if (!UsesBrokerProtectionLevels(session))
            {
                engine = session.Engine;
            }

            if (engine != null)
            {
                (decimal? StopLoss, decimal? TakeProfit) engineLevels;
                // Both levels are read under EngineGate, so the pair comes from a single engine
                // state.
                lock (session.EngineGate)
                {
                    Symbol symbol = ResolveSessionSymbol(session);
                    engineLevels = (engine.Orders.GetStopLoss(symbol), engine.Orders.GetTakeProfit(symbol));
                }

                // Nullable equality treats null as equal to null, so expecting no stop loss
                // matches an engine that has none.
                if (engineLevels.StopLoss == expectedStopLoss && engineLevels.TakeProfit == expectedTakeProfit)
                {
                    return true;
                }
            }
            else
            {
                ILiveBrokerClient brokerClient = session.BrokerClient;
                if (brokerClient != null)
                {
                    try
                    {
                        // Each reconcile call gets its own timeout, so one attempt can run past
                        // the overall deadline.
                        using var timeout = new CancellationTokenSource(AutoRollRetryDelay);
                        var reconcile = await brokerClient.ReconcileAsync(timeout.Token).ConfigureAwait(false);
                        foreach (var position in reconcile.Position.Where(position => position.TradeData.SymbolId == session.BrokerSymbolId))
                        {
                            // A missing or non-positive broker level becomes null; otherwise the
                            // normalized price is used when normalization succeeds, else the raw
                            // value.
                            decimal? stopLoss = position.HasStopLoss && position.StopLoss > 0d
                                ? (TryNormalizeBrokerPrice(session, session.BrokerSymbolId, (decimal)position.StopLoss, out var normalizedStopLoss)
                                    ? normalizedStopLoss
                                    : (decimal)position.StopLoss)
                                : null;
                            decimal? takeProfit = position.HasTakeProfit && position.TakeProfit > 0d
                                ? (TryNormalizeBrokerPrice(session, session.BrokerSymbolId, (decimal)position.TakeProfit, out var normalizedTakeProfit)
                                    ? normalizedTakeProfit
                                    : (decimal)position.TakeProfit)
                                : null;

                            // Tracked levels fill in only the sides the broker reported as null.
                            if (session.TrackedProtectionLevels.TryGetValue(position.PositionId, out ProtectionLevels tracked))
                            {
                                stopLoss ??= tracked.StopLoss;
                                takeProfit ??= tracked.TakeProfit;
                            }

                            if (stopLoss == expectedStopLoss && takeProfit == expectedTakeProfit)
                            {
                                return true;
                            }
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException || !session.Cts.IsCancellationRequested)
                    {
                        Logger.LogDebug(ex, Localization.Messages.ProtectionLevelsReconcileFailed(), session.Id);
                    }
                }
            }

            // When the session is cancelled, this delay throws instead of letting the method
            // return false.
            await Task.Delay(200, session.Cts.Token).ConfigureAwait(false);
        }

        return false;
    }
}
