using OpenAPI.Net;

namespace App.Conversion;

/// <summary>The owner epoch and the order views that ShouldApplyOrder and ReconcileOrders keep.</summary>
internal sealed partial class OrderSyncTracker
{
    private long _currentEpoch;
    /// <summary>Per order: the newest update timestamp seen and whether the order ended.</summary>
    private readonly Dictionary<long, (long, bool)> _orderVersions = new();
    /// <summary>Per order: the live update, when it was observed, and whether it ended the order.</summary>
    private readonly Dictionary<long, (ProtoOAOrder, DateTime, bool)> _pendingOrders = new();
    private readonly Dictionary<long, ProtoOAOrder> _reconciledOrders = new();

    public DateTime? ObservedAtUtc { get; private set; }

    /// <summary>
    /// A newer epoch is a new owner of the account stream: the views of the old one are dropped,
    /// so nothing it saw outlives it.
    /// </summary>
    private void AdvanceEpoch(long epoch)
    {
        if (epoch <= _currentEpoch)
            return;
        _currentEpoch = epoch;
        _orderVersions.Clear();
        _pendingOrders.Clear();
        _reconciledOrders.Clear();
        _reconciledAtUtc = null;
        _resetAtUtc = ObservedAtUtc;
    }
}
