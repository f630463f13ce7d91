/*
 * Turns Alpaca trade stream messages into single-print batches and queues them for a thread-pool
 * dispatcher, and fetches and reconciles account fee activities. A trade message passes a symbol
 * filter, field validation, a per-symbol trade id duplicate check under depthLock, and a
 * queue-size cap before it is enqueued with the current subscription id. ClearCaches empties the
 * depth state, the seen-id sets and the print queue together. Fee activities are fetched page by
 * page, sorted, and then reconciled under syncRoot against stored rows, with stored ids capped at
 * 2048.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using WELVORO.Core.Licensing;
using WELVORO.Core.Models;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IDisposable,
    ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerLatestQuoteSource, ILiveBrokerCapabilityGate,
    ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy
{
    /// <summary>
    /// A size of zero removes the price level and any other size overwrites it, so (101.5, 0)
    /// deletes that level while (101.5, 300) sets it to 300.
    /// </summary>
    private static void ApplyDepthLevels(SortedDictionary<decimal, long> levels, IEnumerable<KeyValuePair<decimal, long>> replacement)
    {
        foreach (var (price, size) in replacement)
            if (size == 0L) levels.Remove(price); else levels[price] = size;
    }

    /// <summary>
    /// Every validation failure throws Orders.WebSocketException before any shared state is
    /// touched.
    /// </summary>
    private void ParseTradePrints(JsonElement payload)
    {
        var symbol = GetRequiredMessageString(payload, "S", "trade").Trim().ToUpperInvariant();
        // Trades for symbols with no id, or whose id is not in OrderSymbolIds, are dropped without
        // error.
        if (!symbolIds.TryGetValue(symbol, out var symbolId) || !OrderSymbolIds.ContainsKey(symbolId))
            return;
        var timestamp = ParseTimestampMillis(payload, "trade");
        var price = GetPositiveDecimalNumber(payload, "p", "trade");
        // Size becomes fixed point with nine decimals, which matches the SizeScale of
        // 1_000_000_000 set on the print below.
        var size = ToScaledInt64(GetPositiveDecimalNumber(payload, "s", "trade"));
        // The id must be a positive JSON integer; a string id or zero throws.
        if (!payload.TryGetProperty("i", out var idElement) || idElement.ValueKind != JsonValueKind.Number || !idElement.TryGetInt64(out var numericId) || numericId <= 0L)
            throw new Orders.WebSocketException("Alpaca trade id is missing or invalid.");
        var tradeId = numericId.ToString(CultureInfo.InvariantCulture);
        var takerSide = GetRequiredMessageString(payload, "tks", "trade");
        var aggressor = takerSide == "B" ? TradeAggressor.Buy
            : takerSide == "S" ? TradeAggressor.Sell
            : throw new Orders.WebSocketException($"Alpaca trade taker side '{takerSide}' is not recognized.");
        // The first trade for a symbol creates its set, and a repeated id returns without queuing
        // anything. Once a set grows past 4096 it is reset to hold only the current id, so an id
        // seen before the reset can be queued again.
        lock (depthLock)
        {
            if (!symbolNamesById.TryGetValue(symbolId, out var ids))
            {
                symbolNamesById[symbolId] = ids = new HashSet<string>();
                ids.Add(tradeId);
            }
            else if (!ids.Add(tradeId))
                return;
            else if (ids.Count > 4096)
            {
                ids.Clear();
                ids.Add(tradeId);
            }
        }
        var trade = new TradePrintBatch(symbolId, new[] { new TradePrint { SymbolId = symbolId, TimestampUnixMilliseconds = timestamp, Price = price, Size = size, SizeScale = 1_000_000_000L, Aggressor = aggressor, TradeId = tradeId } });
        // Incrementing before the check reserves a slot atomically. On overflow the increment is
        // undone, so pendingCount still matches the queue length, and the message throws instead
        // of being queued.
        if (Interlocked.Increment(ref pendingCount) > 4096)
        {
            Interlocked.Decrement(ref pendingCount);
            throw new Orders.WebSocketException("Alpaca trade print queue exceeded its safety cap.");
        }
        // Each batch carries the activeSubscriptionId that is current when it is enqueued.
        pendingTradePrints.Enqueue((activeSubscriptionId, trade));
        ScheduleTradeFlush();
    }

    /// <summary>
    /// The 0-to-1 CompareExchange lets only one caller queue DispatchTradePrints while
    /// dispatchActive stays 1; later prints only enqueue.
    /// </summary>
    private void ScheduleTradeFlush() { if (Interlocked.CompareExchange(ref dispatchActive, 1, 0) == 0) ThreadPool.QueueUserWorkItem(DispatchTradePrints); }

    /// <summary>
    /// Uses the same single-scheduler pattern, with consecutiveFailures as the gate for
    /// DispatchDepthSnapshots.
    /// </summary>
    private void ScheduleDepthFlush() { if (Interlocked.CompareExchange(ref consecutiveFailures, 1, 0) == 0) ThreadPool.QueueUserWorkItem(DispatchDepthSnapshots); }

    /// <summary>
    /// A string with no offset is taken as UTC. A parse failure, or a time at or before the Unix
    /// epoch, throws.
    /// </summary>
    private static long ParseTimestampMillis(JsonElement payload, string context)
    {
        if (DateTimeOffset.TryParse(GetRequiredMessageString(payload, "t", "Alpaca " + context), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var timestamp)
            && timestamp.ToUnixTimeMilliseconds() > 0L)
            return timestamp.ToUnixTimeMilliseconds();
        throw new Orders.WebSocketException("Alpaca " + context + " timestamp is invalid.");
    }

    /// <summary>
    /// For example, 0.5 becomes 500000000, while 0.0000000001 leaves a fraction after scaling and
    /// throws, as does any value whose scaled form exceeds long.MaxValue.
    /// </summary>
    private static long ToScaledInt64(decimal value)
    {
        if (value < 0m)
            throw new Orders.WebSocketException("Alpaca trade print quantity is negative.");
        var scaled = value * 1_000_000_000m;
        return decimal.Truncate(scaled) != scaled || scaled > long.MaxValue
            ? throw new Orders.WebSocketException("Exact trade print quantity does not fit the current scaled contract.")
            : (long)scaled;
    }

    /// <summary>
    /// The queue is drained one item at a time with a decrement for each, so pendingCount drops by
    /// exactly the number of items removed.
    /// </summary>
    private void ClearCaches()
    {
        depthBooks.Clear();
        depthSnapshots.Clear(); symbolNamesById.Clear();
        latestDepthBySymbol.Clear();
        while (pendingTradePrints.TryDequeue(out _)) Interlocked.Decrement(ref pendingCount);
    }

    /// <summary>
    /// Requests FEE activities in ascending order between the two epoch-millisecond bounds,
    /// repeating while a response carries a non-blank next_page_token. Rows are sorted by
    /// transaction time and then by ordinal id, so rows with equal times keep a stable order.
    /// </summary>
    public async Task<IReadOnlyList<AlpacaCryptoFeeActivity>> GetCryptoFeeActivitiesAsync(
        long fromTimestamp,
        long toTimestamp,
        int limit = 1000,
        CancellationToken cancellationToken = default)
    {
        var activities = new List<JsonElement>();
        string? pageToken = null;

        do
        {
            var values = new Dictionary<string, string?>
            {
                ["activity_types"] = "FEE",
                ["after"] = DateTimeOffset.FromUnixTimeMilliseconds(fromTimestamp).ToString("O", CultureInfo.InvariantCulture),
                ["until"] = DateTimeOffset.FromUnixTimeMilliseconds(toTimestamp).ToString("O", CultureInfo.InvariantCulture),
                ["direction"] = "asc",
                ["page_size"] = limit.ToString(CultureInfo.InvariantCulture),
                ["page_token"] = pageToken
            };

            using var response = await SendTradingRequestAsync(HttpMethod.Get, QueryPath("/v2/account/activities", values), null, cancellationToken).ConfigureAwait(false);
            using var acceptedActivities = await AcceptedAsync(response).ConfigureAwait(false);
            // Each element is cloned because the using declaration disposes the document at the
            // end of every loop pass. A root that is not an array adds nothing.
            if (acceptedActivities.RootElement.ValueKind == JsonValueKind.Array) foreach (var activity in acceptedActivities.RootElement.EnumerateArray()) activities.Add(activity.Clone());
            pageToken = TryResponseProperty(acceptedActivities.RootElement, "next_page_token", out var next) && next.ValueKind == JsonValueKind.String ? next.GetString() : null;
        }
        while (!string.IsNullOrWhiteSpace(pageToken));

        return activities
            .Select(activity => new AlpacaCryptoFeeActivity(
                ReadRequiredText(activity, "id"),
                ReadRequiredText(activity, "activity_type"),
                DateTime.Parse(ReadRequiredText(activity, "transaction_time"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
                ReadRequiredText(activity, "symbol"),
                ReadRequiredDecimal(activity, "qty"),
                ReadRequiredDecimal(activity, "price"),
                ReadRequiredDecimal(activity, "net_amount"),
                ReadOptionalText(activity, "currency"),
                ReadOptionalText(activity, "order_id"),
                ReadOptionalText(activity, "description"),
                ReadOptionalText(activity, "status"))
            {
                // transaction_time is parsed a second time here to set TransactionTimeUtc, which
                // the ordering below uses.
                TransactionTimeUtc = DateTime.Parse(ReadRequiredText(activity, "transaction_time"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal)
            })
            .OrderBy(activity => activity.TransactionTimeUtc)
            .ThenBy(activity => activity.Id, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// The first pass compares every incoming activity with its stored row. A differing row flags
    /// the stored entry while keeping the stored copy, and only after all conflicts are flagged is
    /// the first conflicting id thrown. New rows are added only when fetchCompleted is true.
    /// </summary>
    private void ReconcileFeeActivities(IReadOnlyList<AlpacaCryptoFeeActivity> activities, bool fetchCompleted)
    {
        lock (syncRoot)
        {
            string? failedActivityId = null;
            foreach (var activity in activities)
            {
                if (!cryptoFeeActivities.TryGetValue(activity.Id, out var stored) || stored.Item1 == activity) continue;
                cryptoFeeActivities[activity.Id] = (stored.Item1, true);
                failedActivityId ??= activity.Id;
            }
            if (failedActivityId is not null)
                throw new AlpacaApiException($"Alpaca fee activity {failedActivityId} conflicts with its accepted source row.", null, null);
            if (!fetchCompleted) return;
            foreach (var activity in activities)
            {
                // Skipped rows are those with no order id, no transaction time, a time at or
                // before lastBarUtc, or an id already stored.
                if (string.IsNullOrWhiteSpace(activity.OrderId) || activity.TransactionTimeUtc is not { } transactionTime || transactionTime <= lastBarUtc || cryptoFeeActivities.ContainsKey(activity.Id)) continue;
                cryptoFeeActivities.Add(activity.Id, (activity, false)); recentFeeOrderIds.Enqueue(activity.Id);
                // Ids are evicted oldest first to keep at most 2048. An evicted time later than
                // lastBarUtc raises it, so later activities at or before that time fail the filter
                // above.
                while (recentFeeOrderIds.Count > 2048)
                {
                    var evictedId = recentFeeOrderIds.Dequeue();
                    var evicted = cryptoFeeActivities[evictedId].Item1;
                    cryptoFeeActivities.Remove(evictedId);
                    if (evicted.TransactionTimeUtc.Value > lastBarUtc) lastBarUtc = evicted.TransactionTimeUtc.Value;
                }
            }
        }
    }
}
