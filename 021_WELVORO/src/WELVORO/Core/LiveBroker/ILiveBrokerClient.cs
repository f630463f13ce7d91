using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace WELVORO.Core.LiveBroker;

/// <summary>
/// A live broker or market-data venue as the live trading service, the account figures, the market
/// depth service and the screener feeds use it: a connection, cTrader-shaped account state and
/// orders, and the venue's spot, execution and order-error events. The optional abilities stand in
/// the ILiveBroker* capability interfaces beside this one.
/// </summary>
public interface ILiveBrokerClient : IDisposable
{
    bool IsConnected { get; }

    /// <summary>The entry protection the venue carries on submitted orders; none unless the client says.</summary>
    EntryProtectionCapabilities EntryProtectionCapabilities => EntryProtectionCapabilities.None;

    long AccountId { get; }

    /// <summary>The connected account as the venue names it: its numeric id unless the client says.</summary>
    string? AccountIdentifier => AccountId > 0 ? AccountId.ToString(System.Globalization.CultureInfo.InvariantCulture) : null;

    event EventHandler<ProtoOASpotEvent>? SpotEventReceived;

    event EventHandler<ProtoOAExecutionEvent>? ExecutionEventReceived;

    event EventHandler<ProtoOAOrderErrorEvent>? OrderErrorEventReceived;

    Task ConnectAsync(CancellationToken cancellationToken = default);

    Task<ProtoOAReconcileRes> ReconcileAsync(CancellationToken cancellationToken = default);

    Task<long?> GetSymbolIdAsync(string symbolName, CancellationToken cancellationToken = default);

    Task<string?> GetSymbolNameAsync(long symbolId, CancellationToken cancellationToken = default);

    Task SubscribeSpotsAsync(IEnumerable<long> symbolIds, bool includeTimestamp = true, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ProtoOAOrder>> GetOrderHistoryAsync(long fromTimestamp, long toTimestamp, int limit = 250, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ProtoOADeal>> GetRecentDealHistoryAsync(long fromTimestamp, long toTimestamp, int limit = 250, CancellationToken cancellationToken = default);

    Task<ProtoOAExpectedMarginRes> GetExpectedMarginAsync(long symbolId, IReadOnlyCollection<long> volumeLots, CancellationToken cancellationToken);

    Task<ProtoOAExecutionEvent> PlaceMarketOrderAsync(long symbolId, ProtoOATradeSide side, long volume, string? label = null, string? comment = null, BrokerEntryProtection? entryProtection = null, bool? enableExtendedHours = null, CancellationToken cancellationToken = default);

    Task<ProtoOAExecutionEvent> PlacePendingOrderAsync(long symbolId, ProtoOAOrderType orderType, ProtoOATradeSide side, long volume, double? limitPrice = null, double? stopPrice = null, string? label = null, string? comment = null, BrokerEntryProtection? entryProtection = null, bool? enableExtendedHours = null, CancellationToken cancellationToken = default);

    Task<ProtoOAExecutionEvent> AmendPositionProtectionAsync(long positionId, double? stopLoss = null, double? takeProfit = null, bool clearStopLoss = false, bool clearTakeProfit = false, CancellationToken cancellationToken = default);

    Task ResetSimulationStateAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Opens a live broker client for a venue's connection options.
/// </summary>
public interface ILiveBrokerClientFactory
{
    ILiveBrokerClient Create(LiveVenueConnectionOptions options);
}
