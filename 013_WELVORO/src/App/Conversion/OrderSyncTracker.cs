/*
 * Merges per-order events with periodic reconcile snapshots into one current order list.
 * ShouldApplyOrder drops stale-epoch, invalid, already-terminal or out-of-date events and records
 * the rest as pending. ReconcileOrders replaces the reconciled baseline and discards pending
 * entries seen at or before the reconcile time. CurrentOrders overlays the remaining pending
 * entries on that baseline.
 */
using System.Linq;

namespace App.Conversion;

internal sealed partial class OrderSyncTracker
{
    private DateTime? _reconciledAtUtc;
    private DateTime? _resetAtUtc;

    public bool ShouldApplyOrder(ProtoOAOrder order, bool isActive, DateTime observedAtUtc, long epoch)
    {
        if (order.OrderId <= 0L)
        {
            return false;
        }
        if (epoch < _currentEpoch)
        {
            return false;
        }
        AdvanceEpoch(epoch);
        bool isTerminal = !isActive;
        // If no entry exists, last is the default (0, false). Once an order is terminal every
        // later event is rejected. An active event older than the stored timestamp is rejected,
        // but a terminal one is not: with stored (100, false), an active event at 90 is dropped
        // while a terminal one at 90 is applied.
        if (_orderVersions.TryGetValue(order.OrderId, out var last)
            && (last.Item2 || (!isTerminal && order.UtcLastUpdateTimestamp < last.Item1)))
        {
            return false;
        }

        // Math.Max keeps the stored timestamp from moving backwards when an older terminal event
        // is accepted.
        _orderVersions[order.OrderId] = (Math.Max(order.UtcLastUpdateTimestamp, last.Item1), isTerminal);
        _pendingOrders[order.OrderId] = (order.Clone(), observedAtUtc, isTerminal);
        if (!ObservedAtUtc.HasValue || observedAtUtc > ObservedAtUtc.Value)
        {
            ObservedAtUtc = observedAtUtc;
        }
        return true;
    }

    public IReadOnlyList<ProtoOAOrder> ReconcileOrders(ProtoOAReconcileRes response, Func<ProtoOAOrder, bool> filter, DateTime observedAtUtc, long epoch)
    {
        if (epoch < _currentEpoch)
        {
            return CurrentOrders();
        }
        AdvanceEpoch(epoch);
        // A reconcile observed before the last applied one is ignored and the current merged view
        // is returned instead.
        if (_reconciledAtUtc.HasValue && observedAtUtc < _reconciledAtUtc.Value)
        {
            return CurrentOrders();
        }
        _reconciledAtUtc = observedAtUtc;
        // The baseline is fully replaced, so orders missing from the response disappear unless a
        // pending entry re-adds them.
        _reconciledOrders.Clear();

        foreach (ProtoOAOrder item in response.Order)
        {
            if (item.OrderId > 0L && filter(item))
            {
                _reconciledOrders[item.OrderId] = item.Clone();
            }
        }

        // A pending entry observed at 10:00 is dropped by a reconcile at 10:05, but one observed
        // at 10:06 stays overlaid.
        long[] array = (from kvp in _pendingOrders
                        where kvp.Value.Item2 <= observedAtUtc
                        select kvp).Select(kvp => kvp.Key).ToArray();
        foreach (long key in array)
        {
            _pendingOrders.Remove(key);
        }
        if (!ObservedAtUtc.HasValue || observedAtUtc > ObservedAtUtc.Value)
        {
            ObservedAtUtc = observedAtUtc;
        }
        return CurrentOrders();
    }

    private IReadOnlyList<ProtoOAOrder> CurrentOrders()
    {
        // Values are cloned so callers cannot alter the stored baseline.
        Dictionary<long, ProtoOAOrder> dictionary = _reconciledOrders.ToDictionary((KeyValuePair<long, ProtoOAOrder> kvp) => kvp.Key, (KeyValuePair<long, ProtoOAOrder> kvp) => kvp.Value.Clone());
        foreach (var (orderId, pending) in _pendingOrders)
        {
            // A terminal pending entry removes the order even if the baseline still lists it.
            if (pending.Item3)
            {
                dictionary.Remove(orderId);
                continue;
            }
            // The pending copy wins when its timestamp is equal to or newer than the baseline's.
            if (!dictionary.TryGetValue(orderId, out ProtoOAOrder existing) || existing.UtcLastUpdateTimestamp <= pending.Item1.UtcLastUpdateTimestamp)
            {
                dictionary[orderId] = pending.Item1.Clone();
            }
        }

        return dictionary.Values.OrderBy((ProtoOAOrder order) => order.OrderId).ToArray();
    }
}
