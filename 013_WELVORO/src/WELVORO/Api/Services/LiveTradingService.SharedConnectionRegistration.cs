/*
 * Rebuilds currency-conversion history, refreshes per-lot margin figures and registers shared
 * broker connections for live sessions. Recovery fetches a quote window for each currency source
 * bound to a given broker client, then, holding the session's engine gate and then the source's
 * gate, merges the quotes into the engine and updates the source's accumulator and timestamps.
 * Margin refresh asks the broker for the expected margin of one lot and stores the buy and sell
 * values under the session's state gate. Registration acquires a shared session handle from the
 * broker gateway and only logs the outcome.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using Backtesting;
using Microsoft.Extensions.Logging;
using Messages = Localization.Messages;

namespace WELVORO.Api.Services;
public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    private static async Task RecoverCurrencyGraphHistoryAsync(
        ILiveBrokerClient brokerClient,
        LiveSessionEntry session,
        DateTime cutoffUtc,
        DateTime asOfUtc,
        CancellationToken ctr
    )
    {
        CurrencyGraph? graph = session.CurrencyGraph;
        // A session without a currency graph has nothing to recover, so this is a no-op.
        if (graph is null) return;

        // Both bounds must be UTC, and asOfUtc may equal cutoffUtc but not precede it; otherwise
        // an ArgumentException is thrown.
        if (cutoffUtc.Kind != DateTimeKind.Utc || asOfUtc.Kind != DateTimeKind.Utc || asOfUtc < cutoffUtc)
        {
            throw new ArgumentException(Messages.ErrorText.eSy());
        }

        // Reference equality selects only sources bound to this exact client instance, not merely
        // an equal one.
        foreach (CurrencySource source in graph.Sources.Where(candidate => ReferenceEquals(candidate.BrokerClient, brokerClient)))
        {
            DerivedQuoteSeries series = new DerivedQuoteSeries(
                source.Instrument.Symbol,
                source.Instrument.DataResolution);

            // The window starts MaxAge before the cutoff: a cutoff of 12:00 with a MaxAge of 5
            // minutes fetches from 11:55 up to asOfUtc.
            MarketWindow window = await FetchCurrencyWindowAsync(
                source,
                cutoffUtc.Subtract(source.MaxAge),
                asOfUtc,
                series,
                ctr).ConfigureAwait(false);

            // The engine gate is taken before the source gate; other code that takes both should
            // nest them in the same order to avoid deadlock.
            lock (session.EngineGate)
            {
                session.Engine.MergeLiveCurrencyHistory(series.Quotes, asOfUtc);

                lock (source.Gate)
                {
                    source.Accumulator.Apply(
                        window.Bid,
                        window.BidAt,
                        window.Ask,
                        window.AskAt,
                        window.LastAt);

                    // LastAppliedAt only advances when the fetched series holds quotes, while
                    // RecoveredThroughUtc advances to asOfUtc in every case.
                    Tick? lastQuote = series.Quotes.LastOrDefault();
                    if (lastQuote is not null)
                    {
                        source.LastAppliedAt = lastQuote.Timestamp;
                    }

                    source.RecoveredThroughUtc = asOfUtc;
                }
            }
        }
    }

    private static async Task RefreshFixedMarginAsync(LiveSessionEntry session, CancellationToken ctr)
    {
        if (!session.Request.EnableFixedMarginSizing) return;

        ILiveBrokerClient? brokerClient = session.BrokerClient;
        // Without a connected client or a positive symbol id there is no broker to ask, so the
        // stored margin stays unchanged.
        if (brokerClient is null || !brokerClient.IsConnected || session.BrokerSymbolId <= 0L) return;

        LiveBrokerQuantityContract quantityContract = GetQuantityContract(session);
        // The request is sized at exactly one lot, so the returned margins are per-lot values.
        long oneLotVolume = quantityContract.ConvertLotsToTransport(
            decimal.One,
            Messages.ErrorText.ePV() + session.Id + Messages.ErrorText.esa());

        ProtoOAExpectedMarginRes response = await brokerClient.GetExpectedMarginAsync(
            session.BrokerSymbolId,
            new ListWrappers.SingleItemList<long>(oneLotVolume),
            ctr).ConfigureAwait(false);

        if (!response.HasMoneyDigits) return;

        // The checked cast throws OverflowException if MoneyDigits does not fit in an int.
        decimal moneyScale = GetMoneyScale(checked((int)response.MoneyDigits));
        // SingleOrDefault throws if more than one entry has the one-lot volume, and a missing side
        // on the matching entry skips the update.
        ProtoOAExpectedMargin? margin = response.Margin.SingleOrDefault(candidate => candidate.Volume == oneLotVolume);
        if (margin is null || !margin.HasBuyMargin || !margin.HasSellMargin) return;

        // Both margins and their timestamp are written under one lock, so readers never see a buy
        // value from one refresh paired with a sell value from another.
        lock (session.StateGate)
        {
            session.FixedMarginPerLotBuy = (decimal)margin.BuyMargin * moneyScale;
            session.FixedMarginPerLotSell = (decimal)margin.SellMargin * moneyScale;
            session.FixedMarginObservedAtUtc = DateTime.UtcNow;
        }
    }

    private async Task RegisterSharedConnectionAsync(
        string? sessionId,
        string connectionKey,
        long symbolId,
        string symbol,
        ILiveBrokerClient brokerClient,
        CancellationToken ctr
    )
    {
        ConnectionHandle handle = await brokerGateway.AcquireSessionAsync(
            new BrokerSessionKey
            {
                SessionId = sessionId ?? Messages.ErrorText.EsO(),
                ConnectionKey = connectionKey,
                SymbolId = symbolId,
                Symbol = symbol,
                Client = brokerClient,
                IsSharedConnection = true
            },
            ctr).ConfigureAwait(false);

        if (!handle.IsActive)
        {
            Logger.LogWarning(Messages.ErrorText.esV(), symbol, symbolId, handle.Reason ?? Messages.ErrorText.cw());
            return;
        }

        // When the gateway reports that no broker call is needed, the method returns without
        // logging.
        if (!handle.BrokerCallRequired) return;

        Logger.LogInformation(Messages.ErrorText.esv(), connectionKey, symbol, symbolId);
    }
}
