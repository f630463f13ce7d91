using System.Collections.Concurrent;
using System.Globalization;
using WELVORO.Api.Models;
using WELVORO.Core.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// The members that piece .24 calls and that no file declares; left out of the build with .24
/// until piece .2 (its SpotEventHandler) stands.
/// </summary>
public sealed partial class LiveTradingService
{
    // The screener's spot fan-out, closed-trade restore and order-id resolution.

    /// <summary>The spot handler that a broker connection's screener fan-out forwards to, with the connection's key.</summary>
    private sealed class SpotSubscription
    {
        public LiveTradingService Service = null!;
        public PositionKey Key = null!;

        public void OnSpotEvent(object? sender, ProtoOASpotEvent spot)
            => Service.SpotEventHandler?.Invoke(Key.Key, spot);
    }

    /// <summary>What an order's label resolves to: the session, the trade id the label carries and the order's side.</summary>
    private sealed class OrderResolution
    {
        public LiveSessionEntry Session = null!;
        public long? LabelTradeId;
        public OrderDirection Direction;

        /// <summary>The engine's pending order of the label's id on the same side.</summary>
        public bool MatchesPendingOrder(Order order)
            => order.Id == LabelTradeId && order.Direction == Direction;
    }

    private sealed partial class PositionKey
    {
        public bool ScreenerSpotFanoutAttached { get; set; }
        public EventHandler<ProtoOASpotEvent>? ScreenerSpotFanoutHandler { get; set; }
    }

    private sealed partial class LiveSessionEntry
    {
        /// <summary>Broker orders that the session has seen and tied to an order of its own.</summary>
        public ConcurrentDictionary<long, long> KnownBrokerOrders { get; } = new();
    }

    /// <summary>A positive id that the same seed always gives (the first eight bytes of its SHA-256, sign bit cleared).</summary>
    private static long ComputeStableTradeId(string seed)
    {
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(seed));
        var id = BitConverter.ToInt64(hash, 0) & long.MaxValue;
        return id == 0 ? 1 : id;
    }

    /// <summary>A copy of the trade under another id.</summary>
    private static LiveTradeDto CloneTradeWithId(LiveTradeDto trade, long tradeId)
        => new()
        {
            Id = tradeId.ToString(CultureInfo.InvariantCulture),
            Symbol = trade.Symbol,
            InstrumentId = trade.InstrumentId,
            ExecutionAccountId = trade.ExecutionAccountId,
            Direction = trade.Direction,
            Quantity = trade.Quantity,
            EntryPrice = trade.EntryPrice,
            EntryTime = trade.EntryTime,
            ExitPrice = trade.ExitPrice,
            ExitTime = trade.ExitTime,
            IsOpen = trade.IsOpen,
            ResultPending = trade.ResultPending,
            ResultUnavailable = trade.ResultUnavailable,
        };

    /// <summary>The trade id that ends an order label after its last dash; null when that part is no positive number.</summary>
    private static long? ParseLabelTradeId(string? label)
    {
        if (string.IsNullOrWhiteSpace(label))
        {
            return null;
        }

        var tail = label[(label.LastIndexOf('-') + 1)..];
        return long.TryParse(tail, NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id > 0 ? id : null;
    }

    /// <summary>Whether the broker order's trade data is for the session's traded symbol.</summary>
    private static bool IsTradeDataForSession(LiveSessionEntry session, ProtoOATradeData? tradeData)
        => tradeData is not null && tradeData.SymbolId == session.BrokerSymbolId;
}
