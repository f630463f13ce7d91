/*
 * Manages spot and live trendbar subscriptions, trader and currency lookups, and order submission
 * for this session. Spot requests go out as one batch and then overwrite a caller-owned result
 * list, raising one restored notification per symbol after a subscribe. Live trendbar
 * subscriptions are recorded as (symbol, period) pairs under spotEventLock. Incoming spot events
 * update a per-pair cache only for recorded pairs, and RunKeepAliveAsync re-sends every pair
 * recorded when it starts. Trader loads share one in-flight task, and market orders are validated
 * by BuildNewOrderRequest and run through BrokerSubmissionGuard.
 */
using System.Collections.Concurrent;
using WELVORO.Core.LiveBroker;
using WELVORO.CTrader.Configuration;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Localization;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;

namespace WELVORO.CTrader.Api;

/// <summary>
/// Single authenticated cTrader Open API session.
/// </summary>
public sealed partial class CTraderClient : IDisposable
{

    /// <summary>
    /// Reconfirms an already-known spot subscription.
    /// </summary>
    public async Task<LiveBrokerSpotSubscriptionState> ConfirmSpotSubscriptionAsync(
        long symbolId,
        CancellationToken cancellationToken = default)
    {
        // Confirms a single symbol, with spot timestamps requested. Any failure surfaces as an
        // exception, so a normal return always reports Confirmed.
        await SubscribeSpotsCore(
            [symbolId],
            true,
            SpotSubscribeMode.Confirm,
            cancellationToken).ConfigureAwait(false);
        return LiveBrokerSpotSubscriptionState.Confirmed;
    }

    /// <summary>
    /// The result list belongs to the caller and is rewritten only after the broker answers. If
    /// SendAsync throws, the list keeps its previous contents.
    /// </summary>
    private async Task SendSpotSubscriptions(
        IReadOnlyList<long> requested,
        bool includeTimestamp,
        SpotSubscribeMode mode,
        List<long> result,
        CancellationToken innerToken)
    {
        if (mode == SpotSubscribeMode.Unsubscribe)
        {
            var unsubscribe = new ProtoOAUnsubscribeSpotsReq { CtidTraderAccountId = AccountId };
            unsubscribe.SymbolId.AddRange(requested);
            await SendAsync<ProtoOAUnsubscribeSpotsRes>(
                    unsubscribe,
                    ProtoOAPayloadType.ProtoOaUnsubscribeSpotsReq,
                    innerToken,
                    30,
                    0)
                .ConfigureAwait(false);
            // An unsubscribe leaves the result empty and raises no restored notification.
            result.Clear();
            return;
        }

        var request = new ProtoOASubscribeSpotsReq { CtidTraderAccountId = AccountId };
        request.SymbolId.AddRange(requested);
        request.SubscribeToSpotTimestamp = includeTimestamp;

        await SendAsync<ProtoOASubscribeSpotsRes>(
                request,
                ProtoOAPayloadType.ProtoOaSubscribeSpotsReq,
                innerToken,
                30,
                0)
            .ConfigureAwait(false);

        // Clearing first makes the result equal the requested batch exactly. For example, a result
        // of [5] with a request of [7, 9] ends as [7, 9].
        result.Clear();
        result.AddRange(requested);
        RaiseSpotSubscriptionsRestored(result);
    }

    private void RaiseSpotSubscriptionsRestored(IReadOnlyList<long> symbolIds)
    {
        // An empty list returns before the clock is read, so no notification and no log entry are
        // produced.
        if (symbolIds.Count == 0)
        {
            return;
        }

        // The time is read once, so every symbol in the batch reports the same restoredAt.
        var restoredAt = DateTime.UtcNow;
        foreach (long symbolId in symbolIds)
        {
            logger?.LogWarning(StringTable.StringEntry321(), symbolId, configuration.AccountId);

            // A handler exception is logged and swallowed for each symbol. One failing call then
            // neither skips the later symbols nor fails the subscribe that triggered it.
            try
            {
                spotRestoredHandler?.Invoke(
                    this,
                    new LiveBrokerSpotSubscriptionRestored(symbolId, restoredAt));
            }
            catch (Exception ex)
            {
                logger?.LogWarning(
                    ex,
                    "Spot subscription restored notification failed for symbolId={symbolId}; subscription remains active.",
                    symbolId);
            }
        }
    }

    /// <summary>
    /// Subscribes to cTrader's server-side live trendbar stream for one symbol/period.
    /// </summary>
    public async Task<ProtoOATrendbar> SubscribeLiveTrendbarAsync(
        long symbolId,
        ProtoOATrendbarPeriod period,
        CancellationToken cancellationToken = default)
    {
        // Zero and negative ids are rejected before any timeout source is created or request sent.
        if (symbolId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(symbolId));
        }

        // The linked source ends the wait on either the caller's cancellation or
        // BrokerCancelAckTimeout. It is disposed when the method returns.
        using var innerTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        innerTimeout.CancelAfter(configuration.BrokerCancelAckTimeout);
        var innerToken = innerTimeout.Token;

        await SubscribeTrendbarCore(symbolId, period, innerToken).ConfigureAwait(false);
        // The pair is recorded only after the server subscribe succeeds. The cached bar is
        // returned if a spot event already filled it; otherwise an empty bar carrying just the
        // period is returned.
        lock (spotEventLock)
        {
            activeTrendbarSubscriptions.Add((symbolId, period));
            trendbarCache.TryGetValue((symbolId, period), out var latest);
            return latest ?? new ProtoOATrendbar { Period = period };
        }
    }

    public async Task UnsubscribeLiveTrendbarAsync(
        long symbolId,
        ProtoOATrendbarPeriod period,
        CancellationToken cancellationToken = default)
    {
        using var innerTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The unsubscribe is bounded by the same BrokerCancelAckTimeout as the subscribe.
        innerTimeout.CancelAfter(configuration.BrokerCancelAckTimeout);
        var request = new ProtoOAUnsubscribeLiveTrendbarReq
        {
            CtidTraderAccountId = AccountId,
            SymbolId = symbolId,
            Period = period
        };
        await SendAsync<ProtoOAUnsubscribeLiveTrendbarRes>(
                request,
                ProtoOAPayloadType.ProtoOaUnsubscribeLiveTrendbarReq,
                innerTimeout.Token,
                30,
                0)
            .ConfigureAwait(false);
        // The record and the cached bar are dropped only after the broker acknowledges. If the
        // send throws, the pair stays recorded and the keep-alive re-subscribes it.
        lock (spotEventLock)
        {
            activeTrendbarSubscriptions.Remove((symbolId, period));
            trendbarCache.Remove((symbolId, period));
        }
    }

    /// <summary>
    /// Re-sends the live trendbar subscriptions recorded for this session.
    /// </summary>
    private async Task RunKeepAliveAsync(CancellationToken cancellationToken)
    {
        (long SymbolId, ProtoOATrendbarPeriod Period)[] snapshot;
        lock (spotEventLock)
        {
            // The copy is taken under the lock so the awaits below run outside it, and concurrent
            // subscribe or unsubscribe calls cannot disturb the iteration.
            snapshot = activeTrendbarSubscriptions.ToArray();
        }

        // Pairs are re-sent one at a time. The first failure ends the run, so later pairs are not
        // re-sent in that pass.
        foreach (var (symbolId, period) in snapshot)
        {
            await SubscribeTrendbarCore(symbolId, period, cancellationToken).ConfigureAwait(false);
        }
    }

    private void ApplySpotEvent(ProtoOASpotEvent spot)
    {
        // Events without trendbars return without taking the lock.
        if (spot.Trendbar.Count == 0)
        {
            return;
        }

        lock (spotEventLock)
        {
            foreach (var bar in spot.Trendbar)
            {
                // Bars for pairs that are not recorded are ignored. A clone is stored so the cache
                // does not share the message object of the event.
                if (activeTrendbarSubscriptions.Contains((spot.SymbolId, bar.Period)))
                {
                    trendbarCache[(spot.SymbolId, bar.Period)] = bar.Clone();
                }
            }
        }
    }

    /// <summary>
    /// Loads the trader summary from the broker.
    /// The load runs under the client's own lifetime so it is never tied to one caller's token;
    /// the caller's <paramref name="cancellationToken"/> only bounds this wait.
    /// </summary>
    public Task<ProtoOATrader> GetTraderAsync(CancellationToken cancellationToken = default)
    {
        Task<ProtoOATrader> load;

        // Callers that arrive while a load is running share that task. A finished task, whether
        // succeeded, faulted or cancelled, is replaced on the next call, so trader data is never
        // reused across loads.
        lock (symbolCacheLock)
        {
            var current = accountTask;
            if (current == null || current.IsCompleted)
            {
                accountTask = FetchTraderAsync(lifetimeSource.Token);
            }

            load = accountTask;
        }

        // Cancelling here ends only this caller's wait, while the shared load keeps running for
        // the others.
        return load.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Convenience loader returning the name of the trader's deposit asset.
    /// </summary>
    public async Task<string> GetAccountCurrencyAsync(CancellationToken cancellationToken = default)
    {
        return await GetAccountCurrencyCore(cancellationToken).ConfigureAwait(false);
    }

    private async Task<string> GetAccountCurrencyCore(CancellationToken cancellationToken)
    {
        // The trader is loaded first because its DepositAssetId selects the asset. The asset list
        // request then uses the caller's token directly.
        var trader = await GetTraderAsync(cancellationToken).ConfigureAwait(false);
        var assets = await SendAsync<ProtoOAAssetListRes>(
                new ProtoOAAssetListReq { CtidTraderAccountId = AccountId },
                ProtoOAPayloadType.ProtoOaAssetListReq,
                cancellationToken,
                30,
                0)
            .ConfigureAwait(false);
        // The first asset whose AssetId equals the deposit id wins. A missing match throws instead
        // of returning a blank name.
        var depositAsset = assets.Asset.FirstOrDefault(asset => asset.AssetId == trader.DepositAssetId);
        if (depositAsset is null)
        {
            throw new InvalidOperationException(
                $"cTrader asset list does not contain depositAssetId={trader.DepositAssetId} for accountId={AccountId}.");
        }

        return depositAsset.Name;
    }

    /// <summary>
    /// Lists the trading accounts reachable with the given (or configured) access token.
    /// </summary>
    public async Task<ProtoOAGetAccountListByAccessTokenRes> GetAccessibleAccountsAsync(
        string? accessToken = null,
        CancellationToken cancellationToken = default)
    {
        // A null token falls back to the configured one, while an empty string is passed as given.
        // The request starts with attempt 0.
        return await SendAccountListRequest(accessToken ?? configuration.AccessToken, cancellationToken, 0)
            .ConfigureAwait(false);
    }

    private Task<ProtoOAGetAccountListByAccessTokenRes> SendAccountListRequest(
        string accessToken,
        CancellationToken cancellationToken,
        int attempt)
    {
        var request = new ProtoOAGetAccountListByAccessTokenReq { AccessToken = accessToken };
        return SendAsync<ProtoOAGetAccountListByAccessTokenRes>(
            request,
            ProtoOAPayloadType.ProtoOaGetAccountsByAccessTokenReq,
            cancellationToken,
            30,
            attempt);
    }

    /// <summary>
    /// Places a market order via cTrader Open API and returns the parsed execution event.
    /// </summary>
    public Task<ProtoOAExecutionEvent> PlaceMarketOrderAsync(
        long symbolId,
        ProtoOATradeSide side,
        long volume,
        string? label = null,
        string? comment = null,
        BrokerEntryProtection? entryProtection = null,
        bool? enableExtendedHours = null,
        CancellationToken cancellationToken = default)
    {
        // The request is built inside the guarded call, so its argument checks run under the
        // guard as well.
        return BrokerSubmissionGuard.RunAsync(
            onSent => SendWithCallbackAsync(symbolId, side, volume, label, comment, entryProtection, onSent, cancellationToken),
            false);
    }

    /// <summary>
    /// Places a pending order and returns the parsed execution event.
    /// </summary>
    public Task<ProtoOAExecutionEvent> PlacePendingOrderAsync(
        long symbolId,
        ProtoOAOrderType orderType,
        ProtoOATradeSide side,
        long volume,
        double? limitPrice = null,
        double? stopPrice = null,
        string? label = null,
        string? comment = null,
        BrokerEntryProtection? entryProtection = null,
        bool? enableExtendedHours = null,
        CancellationToken cancellationToken = default)
    {
        // Every argument except enableExtendedHours is captured in the context. Its
        // SendPendingAsync is handed to the guard with the same false flag as the market path.
        var context = new NewOrderContext
        {
            Owner = this, Token = cancellationToken, SymbolId = symbolId, OrderType = orderType, Side = side,
            Volume = volume, LimitPrice = limitPrice, StopPrice = stopPrice, Label = label, Comment = comment,
            Protection = entryProtection
        };
        return BrokerSubmissionGuard.RunAsync(context.SendPendingAsync, false);
    }

    /// <summary>
    /// Creates the market <see cref="ProtoOANewOrderReq"/> used by this account.
    /// </summary>
    internal static ProtoOANewOrderReq BuildNewOrderRequest(
        long accountId,
        long symbolId,
        ProtoOATradeSide side,
        long volume,
        string? label = null,
        string? comment = null,
        BrokerEntryProtection? entryProtection = null)
    {
        // The checks run in a fixed order and the first failure throws. For example, accountId 0
        // with volume 0 reports accountId.
        if (accountId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(accountId), accountId, StringTable.StringEntry324());
        }

        if (symbolId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(symbolId), symbolId, StringTable.StringEntry326());
        }

        // Only Buy and Sell pass; any other value of the enum, including undefined ones, is
        // rejected.
        if (side is not (ProtoOATradeSide.Buy or ProtoOATradeSide.Sell))
        {
            throw new ArgumentOutOfRangeException(nameof(side), side, StringTable.StringEntry330());
        }

        if (volume <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(volume), volume, StringTable.StringEntry328());
        }

        // This builder always produces a Market order with ImmediateOrCancel time in force.
        var request = new ProtoOANewOrderReq
        {
            CtidTraderAccountId = accountId,
            SymbolId = symbolId,
            OrderType = ProtoOAOrderType.Market,
            TradeSide = side,
            Volume = volume,
            TimeInForce = ProtoOATimeInForce.ImmediateOrCancel
        };

        // Null, empty or whitespace labels and comments leave the fields unset instead of sending
        // blanks.
        if (!string.IsNullOrWhiteSpace(label))
        {
            request.Label = label;
        }

        if (!string.IsNullOrWhiteSpace(comment))
        {
            request.Comment = comment;
        }

        // Entry protection is applied last, after the core fields are set, with the false flag.
        ApplyEntryProtection(request, entryProtection, false);
        return request;
    }
}
