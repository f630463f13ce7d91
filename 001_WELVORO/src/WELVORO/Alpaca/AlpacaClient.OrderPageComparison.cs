/*
 * Checks one page of broker order records against the orders already collected and either accepts
 * it or explains why it cannot be used. BuildPageRecoveryMessage returns null and fills a
 * DuplicateOrderGuard when the page is accepted. Otherwise it returns a message and sets a
 * recovery kind that tells the caller whether to retry from the cursor, restart the snapshot, or
 * neither. Known orders are matched with AreSameOrderRecords, which relies on the tolerant
 * timestamp helpers. ListOrdersAsync only forwards to FetchPositionsAsync.
 */
using System.Net.Http.Json;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using WELVORO.Data;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>,
    ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource,
    IDisposable,
    ILiveBrokerMinuteBarStream,
    ILiveBrokerMarketDataContinuitySource,
    ILiveBrokerLatestQuoteSource,
    ILiveBrokerCapabilityGate,
    ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerProtectionOrderSource,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy
{
    /// <summary>
    /// On failure, stage is left as null!, so callers may only read it when the return value is
    /// null.
    /// </summary>
    private static string? BuildPageRecoveryMessage(IReadOnlyList<BrokerOrderRecord> page, IReadOnlyDictionary<string, BrokerOrderRecord> knownOrders, DateTime? cursorUtc, DateTime? sinceUtc, bool allowSinceOverlap, out DuplicateOrderGuard stage, out OrderPageConsistencyRecovery recovery)
    {
        stage = null!;
        recovery = OrderPageConsistencyRecovery.None;
        // An empty page is accepted with no records and an unchanged cursor, and recovery stays
        // None.
        if (page.Count == 0)
        {
            stage = new DuplicateOrderGuard(Array.Empty<BrokerOrderRecord>(), cursorUtc, 0, 0);
            return null;
        }
        // Pages must run newest first. A record may be later than the one before it only by less
        // than 10 ticks, and such a rejection keeps recovery at None.
        int i = 1;
        while (i < page.Count)
        {
            if (page[i].SubmittedAtUtc > page[i - 1].SubmittedAtUtc && !AreTimestampsClose(page[i].SubmittedAtUtc, page[i - 1].SubmittedAtUtc))
            {
                return Resources.Messages.EJ();
            }
            i = i + 1;
        }
        // Counts the leading records at or after sinceUtc. These are dropped only when overlap is
        // allowed.
        int skipped = 0;
        if (sinceUtc.HasValue)
        {
            if (!allowSinceOverlap)
            {
                BrokerOrderRecord? overlapping = page.FirstOrDefault(x => x.SubmittedAtUtc >= sinceUtc.Value);
                if (overlapping != null)
                {
                    return Resources.Messages.bh() + overlapping.AlpacaOrderId + Resources.Messages.Ee();
                }
            }
            else
            {
                // Overlap may appear only as a prefix. A record at or after sinceUtc that follows
                // an older one is rejected.
                while (skipped < page.Count && page[skipped].SubmittedAtUtc >= sinceUtc.Value)
                {
                    skipped = skipped + 1;
                }
                int j = skipped;
                while (j < page.Count)
                {
                    if (page[j].SubmittedAtUtc >= sinceUtc.Value)
                    {
                        return Resources.Messages.EF() + page[j].AlpacaOrderId + Resources.Messages.Ef();
                    }
                    j = j + 1;
                }
            }
        }
        // Example: times 10:05, 10:03, 10:01 with sinceUtc 10:04 give skipped 1 and leave two
        // records.
        BrokerOrderRecord[] remaining = page.Skip(skipped).ToArray();
        if (remaining.Length == 0)
        {
            recovery = OrderPageConsistencyRecovery.RetryCursor;
            return Resources.Messages.EG();
        }
        // A known order whose contents changed means earlier pages are stale, so the whole
        // snapshot has to restart.
        int k = 0;
        while (k < remaining.Length)
        {
            BrokerOrderRecord current = remaining[k];
            if (knownOrders.TryGetValue(current.AlpacaOrderId, out BrokerOrderRecord? known) && !AreSameOrderRecords(known, current))
            {
                recovery = OrderPageConsistencyRecovery.RestartSnapshot;
                return Resources.Messages.Eg() + current.AlpacaOrderId + Resources.Messages.I();
            }
            k = k + 1;
        }
        // Unknown records at the head that are strictly newer than the cursor are counted, and
        // their number goes into the message.
        if (cursorUtc.HasValue)
        {
            int newer = 0;
            while (newer < remaining.Length && !knownOrders.ContainsKey(remaining[newer].AlpacaOrderId) && remaining[newer].SubmittedAtUtc > cursorUtc.Value)
            {
                newer = newer + 1;
            }
            if (newer > 0)
            {
                recovery = OrderPageConsistencyRecovery.RestartSnapshot;
                return $"{Resources.Messages.EH()}{newer}{Resources.Messages.Eh()}";
            }
        }
        // Already known orders may only form an unbroken prefix. A known order after the first
        // unknown one is rejected without a recovery kind.
        int knownPrefix = 0;
        while (knownPrefix < remaining.Length && knownOrders.TryGetValue(remaining[knownPrefix].AlpacaOrderId, out _))
        {
            knownPrefix = knownPrefix + 1;
        }
        int m = knownPrefix;
        while (m < remaining.Length)
        {
            if (knownOrders.ContainsKey(remaining[m].AlpacaOrderId))
            {
                return Resources.Messages.EI() + remaining[m].AlpacaOrderId + Resources.Messages.Ei();
            }
            m = m + 1;
        }
        // A page made up only of known orders is accepted only if nothing was skipped and it holds
        // fewer than 500 records. Otherwise the cursor is retried.
        if (knownPrefix == remaining.Length)
        {
            if (skipped == 0 && page.Count < 500)
            {
                stage = new DuplicateOrderGuard(Array.Empty<BrokerOrderRecord>(), cursorUtc, knownPrefix, skipped);
                return null;
            }
            recovery = OrderPageConsistencyRecovery.RetryCursor;
            return $"{Resources.Messages.Ej()}{500}{Resources.Messages.EK()}";
        }
        // Each fresh record must be no later than the running cursor, which then moves to that
        // record's time. The result is the time of the oldest fresh record.
        BrokerOrderRecord[] fresh = remaining.Skip(knownPrefix).ToArray();
        DateTime? cursor = cursorUtc;
        int p = 0;
        while (p < fresh.Length)
        {
            BrokerOrderRecord current = fresh[p];
            // Equal times pass. A strictly later time, even one under the 10-tick tolerance,
            // forces a restart.
            if (cursor.HasValue && current.SubmittedAtUtc > cursor.Value)
            {
                recovery = OrderPageConsistencyRecovery.RestartSnapshot;
                return Resources.Messages.Ek() + current.AlpacaOrderId + Resources.Messages.EL();
            }
            cursor = current.SubmittedAtUtc;
            p = p + 1;
        }
        // Example: with known 10:03 records forming the prefix of two and a fresh 10:01 record,
        // the guard holds one record, cursor 10:01, knownPrefix 2 and skipped 1.
        stage = new DuplicateOrderGuard(fresh, cursor, knownPrefix, skipped);
        return null;
    }
    /// <summary>
    /// The typed snapshot decides when the left record has one. Otherwise both records need a
    /// foreign JSON payload, and the payloads are compared structurally.
    /// </summary>
    private static bool AreSameOrderRecords(BrokerOrderRecord left, BrokerOrderRecord right)
    {
        if (left.Order != null)
        {
            return right.Order != null && AreOrdersEquivalent(left.Order, right.Order);
        }
        if (!left.ForeignPayload.HasValue || !right.ForeignPayload.HasValue)
        {
            return false;
        }
        return JsonElement.DeepEquals(left.ForeignPayload.Value, right.ForeignPayload.Value);
    }
    /// <summary>
    /// Order ids are compared ignoring case, while client ids, symbol and class must match exactly.
    /// Quantities, prices and enums must be equal, and timestamps only need to be close.
    /// </summary>
    private static bool AreOrdersEquivalent(OrderSnapshot left, OrderSnapshot right)
    {
        if (!(string.Equals(left.AlpacaOrderId, right.AlpacaOrderId, StringComparison.OrdinalIgnoreCase) && string.Equals(left.ClientOrderId, right.ClientOrderId, StringComparison.Ordinal) && string.Equals(left.ReplacesAlpacaOrderId, right.ReplacesAlpacaOrderId, StringComparison.OrdinalIgnoreCase) && string.Equals(left.ReplacedByAlpacaOrderId, right.ReplacedByAlpacaOrderId, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }
        if (!(string.Equals(left.ParentAlpacaOrderId, right.ParentAlpacaOrderId, StringComparison.OrdinalIgnoreCase) && string.Equals(left.Symbol, right.Symbol, StringComparison.Ordinal) && string.Equals(left.OrderClass, right.OrderClass, StringComparison.Ordinal)))
        {
            return false;
        }
        if (!(left.Quantity == right.Quantity && left.FilledQuantity == right.FilledQuantity && left.Side == right.Side && left.OrderType == right.OrderType && left.OrderStatus == right.OrderStatus && left.IsPartiallyFilled == right.IsPartiallyFilled && left.LimitPrice == right.LimitPrice && left.StopPrice == right.StopPrice && left.FilledAveragePrice == right.FilledAveragePrice && AreTimestampsClose(left.SubmittedAtUtc, right.SubmittedAtUtc) && AreOptionalTimestampsClose(left.FilledAtUtc, right.FilledAtUtc) && AreTimestampsClose(left.UpdatedAtUtc, right.UpdatedAtUtc)))
        {
            return false;
        }
        // Missing legs count as none. Legs are compared pairwise in order, recursing through
        // nested legs.
        IReadOnlyList<OrderSnapshot> leftLegs = left.Legs ?? Array.Empty<OrderSnapshot>();
        IReadOnlyList<OrderSnapshot> rightLegs = right.Legs ?? Array.Empty<OrderSnapshot>();
        if (leftLegs.Count != rightLegs.Count)
        {
            return false;
        }
        return leftLegs.Zip(rightLegs).All(pair => AreOrdersEquivalent(pair.First, pair.Second));
    }
    /// <summary>
    /// Compares raw ticks, so DateTime.Kind is ignored. Ten ticks are one microsecond, and the
    /// difference must be strictly smaller.
    /// </summary>
    private static bool AreTimestampsClose(DateTime first, DateTime second)
    {
        return Math.Abs(first.Ticks - second.Ticks) < 10L;
    }
    /// <summary>
    /// Two missing values match. Exactly one missing value does not match.
    /// </summary>
    private static bool AreOptionalTimestampsClose(DateTime? first, DateTime? second)
    {
        if (first.HasValue == second.HasValue)
        {
            return !first.HasValue || AreTimestampsClose(first.Value, second.Value);
        }
        return false;
    }
    /// <summary>
    /// Awaits FetchPositionsAsync and returns its result unchanged.
    /// </summary>
    private async Task<IReadOnlyList<Position>> ListOrdersAsync(CancellationToken cancellationToken)
    {
        return await FetchPositionsAsync(cancellationToken);
    }
}
