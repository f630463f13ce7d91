/*
 * Adapts Alpaca account, market-data and subscription calls to the broker interfaces this class
 * implements, mostly by forwarding to other methods of the same partial class and reshaping their
 * results into the Proto OA types those interfaces return. Most public account and data methods
 * first await IsFractionalTradingEnabledAsync, discard its result, then do their own work. Spot
 * and minute-bar subscription calls map onto ticker, quote and market-data helpers, while the
 * internal symbol helpers send additions and removals through ApplySymbolChangesAsync. Two static
 * JSON readers enforce required fields by throwing AlpacaApiException. Dispose tears down the
 * shared cancellation sources, background loops, locks, pending order waiters and HTTP resources,
 * once.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using WELVORO.Engine.Native;
using WELVORO.Core.LiveBroker;
using Google.Protobuf;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>,
    ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IDisposable,
    ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerLatestQuoteSource,
    ILiveBrokerCapabilityGate, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy
{

    public async Task<LiveBrokerPriceContract> GetPriceContractAsync(
        long symbolId,
        CancellationToken cancellationToken = default)
    {
        // The price contract is whatever the minimum-increment lookup returns for this symbol; no
        // further conversion happens here.
        return await GetMinimumPriceIncrementAsync(symbolId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A cache hit returns the stored specification. On a miss the fetched result is returned but
    /// not added to assetsBySymbolId on this path.
    /// </summary>
    private async Task<AssetInfo> GetSpecificationAsync(long symbolId, CancellationToken cancellationToken)
    {
        // Awaited before the cache lookup, so it runs on both hits and misses.
        await IsFractionalTradingEnabledAsync(cancellationToken).ConfigureAwait(false);
        return assetsBySymbolId.TryGetValue(symbolId, out var spec)
            ? spec
            : await FetchSpecificationAsync(symbolId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only a JSON object holding a literal true or false passes; a missing field, a non-object
    /// element or a string such as "true" all throw, and context only shapes the error message.
    /// </summary>
    private static bool GetRequiredBool(JsonElement element, string propertyName, string context)
    {
        if (element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty(propertyName, out var p)
            || p.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new AlpacaApiException($"Expected {context} to contain boolean field '{propertyName}'.");
        return p.GetBoolean();
    }

    /// <inheritdoc/>
    public async Task SubscribeSpotsAsync(IEnumerable<long> symbolIds, bool includeTimestamp = true,
        CancellationToken cancellationToken = default)
        => await SubscribeSpotTickersAsync(symbolIds, cancellationToken).ConfigureAwait(false);

    /// <inheritdoc/>
    public async Task UnsubscribeSpotsAsync(IEnumerable<long> symbolIds,
        CancellationToken cancellationToken = default)
        => await UnsubscribeAsync(symbolIds, cancellationToken)
            .ConfigureAwait(false);

    /// <inheritdoc/>
    public async Task SubscribeMinuteBarsAsync(IEnumerable<long> symbolIds,
        CancellationToken cancellationToken = default)
        => await SubscribeLatestQuotesAsync(symbolIds, cancellationToken)
            .ConfigureAwait(false);

    /// <inheritdoc/>
    public async Task UnsubscribeMinuteBarsAsync(IEnumerable<long> symbolIds,
        CancellationToken cancellationToken = default)
        => await RemoveMarketDataSubscriptionsAsync(symbolIds, cancellationToken)
            .ConfigureAwait(false);

    /// <summary>
    /// An empty array fills the unused side, so one ApplySymbolChangesAsync call carries either
    /// additions or removals.
    /// </summary>
    internal Task SubscribeSymbolsAsync(IReadOnlyCollection<long> symbolIds)
        => ApplySymbolChangesAsync(symbolIds, Array.Empty<long>());

    internal Task UnsubscribeSymbolsAsync(IReadOnlyCollection<long> symbolIds)
        => ApplySymbolChangesAsync(Array.Empty<long>(), symbolIds);

    internal Task DisconnectAsync()
    {
        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public async Task<ProtoOAReconcileRes> ReconcileAsync(CancellationToken cancellationToken = default)
    {
        await IsFractionalTradingEnabledAsync(cancellationToken).ConfigureAwait(false);

        return new ProtoOAReconcileRes
        {
            AccountId = 0,
        };
    }

    /// <inheritdoc/>
    public async Task<ProtoOATrader> GetTraderAsync(CancellationToken cancellationToken = default)
    {
        // The account is fetched only after this call has completed.
        await IsFractionalTradingEnabledAsync(cancellationToken).ConfigureAwait(false);

        var account = await GetAccountAsync(cancellationToken).ConfigureAwait(false);
        // Only TraderLogin comes from the account, hashed from its account number; the other
        // numeric fields are fixed at zero and the account type is always Hedged.
        return new ProtoOATrader
        {
            TraderId = 0,
            TraderLogin = HashOrderId(account.AccountNumber),
            AccountType = ProtoOAAccountType.Hedged,
            BrokerName = "Alpaca",
            DepositAssetId = 0,
            BalanceVersion = 0,
            ManagerBonus = 0,
            IbBonus = 0,
            NonWithdrawableBonus = 0,
        };
    }

    /// <inheritdoc/>
    public async Task<string?> GetAccountCurrencyAsync(CancellationToken cancellationToken = default)
    {
        await IsFractionalTradingEnabledAsync(cancellationToken).ConfigureAwait(false);

        var account = await GetAccountAsync(cancellationToken).ConfigureAwait(false);
        return account.Currency;
    }

    private static decimal GetRequiredDecimal(JsonElement e, string name)
    {
        // A missing field and a field of the wrong kind raise different messages, which helps tell
        // a schema change from a bad value.
        if (!e.TryGetProperty(name, out var p)) throw new AlpacaApiException($"Missing required numeric field '{name}'.");
        if (p.ValueKind == JsonValueKind.Number && p.TryGetDecimal(out var n)) return n;
        // Quoted numbers are accepted with invariant culture and NumberStyles.Float, so "12.5"
        // gives 12.5 and "1e-3" gives 0.001, while "1,5" or a boolean falls through to the throw.
        if (p.ValueKind == JsonValueKind.String && decimal.TryParse(p.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)) return parsed;
        throw new AlpacaApiException($"Alpaca field '{name}' is not numeric.");
    }

    private static long ToRelativePriceUnits(decimal amount, int precision)
    {
        // Both checks run before the native conversion, so it only ever sees a non-negative amount
        // and a precision of 0 to 9; precision 10 throws here.
        if (amount < 0m) throw new ArgumentOutOfRangeException(nameof(amount), amount, "Prices cannot be negative.");
        if (precision is < 0 or > 9) throw new ArgumentOutOfRangeException(nameof(precision), precision, "Provider precision must be 0..9.");
        return NativeEngine.ToProviderRelativePrice(amount, precision);
    }

    /// <inheritdoc/>
    public async IAsyncEnumerable<ProtoOATrendbar> GetTrendbarsAsync(long symbolId, ProtoOATrendbarPeriod period,
        long fromTimestamp, long toTimestamp, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // As an async iterator, this body starts on the first MoveNextAsync rather than at the
        // call, so this await and any exception it raises come at the start of enumeration.
        await IsFractionalTradingEnabledAsync(cancellationToken).ConfigureAwait(false);

        // Forwards to the overload that takes the period after the timestamps, passing every bar
        // through unchanged.
        await foreach (var bar in GetTrendbarsAsync(symbolId, fromTimestamp, toTimestamp, period, cancellationToken).ConfigureAwait(false))
        {
            yield return bar;
        }
    }

    /// <inheritdoc/>
    public async IAsyncEnumerable<(long Timestamp, long Price)> GetTickDataAsync(long symbolId,
        ProtoOAQuoteType quoteType, long fromTimestamp, long toTimestamp,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await IsFractionalTradingEnabledAsync(cancellationToken).ConfigureAwait(false);

        // Ticks are yielded as they arrive from the core stream, so a consumer that stops early
        // also stops that stream.
        await foreach (var tick in StreamLiveQuoteTicksCoreAsync(symbolId, fromTimestamp, toTimestamp, quoteType, cancellationToken).ConfigureAwait(false))
            yield return tick;
    }

    public void Dispose()
    {
        // The flag makes a second Dispose call return at once, so tokens and handles are not
        // disposed twice.
        if (!isDisposed)
            isDisposed = true;
        else
            return;

        isConnected = false;
        // Cancelling before the wait lets the read and heartbeat loops see shutdown and exit
        // within the timeout.
        shutdownCts.Cancel();
        connectCancellation?.Cancel();
        connectionCts?.Cancel();

        try
        {
            // Loops that never started are null and are filtered out; WaitAll gives up after two
            // seconds and its bool result is ignored, and any exception from waiting, such as a
            // loop ending by cancellation, is swallowed so teardown continues.
            Task[] tasks = [.. new[] { readLoopTask, heartbeatLoopTask }.Where(static x => x is not null)];
            if (tasks.Length > 0)
                _ = Task.WaitAll(tasks!, TimeSpan.FromSeconds(2));
        }
        catch { }

        // The token sources are disposed only after the wait, so loops still running are less
        // likely to touch a disposed source.
        connectCancellation?.Dispose();
        connectionCts?.Dispose();
        shutdownCts.Dispose();

        foreach (var kvp in dealLocks.ToArray())
        {
            // TryRemove keeps each gate from being handled twice, and only gates whose lazy value
            // was created are disposed, so no new one is built during teardown.
            if (dealLocks.TryRemove(kvp.Key, out var gate) && gate.IsValueCreated)
                gate.Value.Dispose();
        }

        requestGate.Dispose();
        assetsBySymbolId.Clear();

        // Cancelling each pending waiter releases callers still awaiting an order result instead
        // of leaving them hanging after the client is gone.
        foreach (var pending in orderWaiters.Values)
            pending.TrySetCanceled();

        orderWaiters.Clear();

        httpClient.Dispose();
        dataService.Dispose();
    }
}
