using System.Globalization;
using System.Text;
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService
{
    /// <summary>The ids a manual order action names: a local id, a broker id, or one that may be either.</summary>
    private sealed record ActionFilterRange(long? LocalId, long? BrokerId, long? GenericId);

    /// <summary>A shared broker connection as seen at one moment: its authority epoch and when the look was taken.</summary>
    private sealed record ConnectionSnapshot(PositionKey Connection, long Epoch, DateTime? StartedAtUtc);

    private sealed class CurrencyPathAddition
    {
        public List<CurrencyConversionRouteConfig> Routes { get; } = new();
        public List<CurrencySource> Sources { get; } = new();
        public List<(CurrencySource Source, TimeSpan MaxAge)> AcceptedAges { get; } = new();
        public bool Committed { get; set; }
    }

    /// <summary>
    /// A JSON number in one form whatever its spelling: a whole number as a long, any other as the
    /// decimal without trailing zeros, so 1, 1.0 and 1e0 fingerprint alike.
    /// </summary>
    private static object NormalizeJsonNumber(JsonElement value)
    {
        if (value.TryGetInt64(out var whole))
            return whole;
        if (!value.TryGetDecimal(out var number))
            return value.GetDouble();
        number /= 1.000000000000000000000000000000000m;
        return number == decimal.Truncate(number) && number >= long.MinValue && number <= long.MaxValue
            ? (long)number
            : number;
    }

    /// <summary>The bar-count keys a cancel-from-until action can name instead of a time.</summary>
    private static bool IsNamedText(string key)
        => key is "anchorBarsBack" or "targetBarsBack";

    /// <summary>Whether the local order id is one of this session's orders, under the broker id when one is given.</summary>
    private static bool IsSessionOrder(LiveSessionEntry session, long localOrderId, long? brokerOrderId)
    {
        if (session.Orders.TryGetValue(localOrderId, out var order))
            return brokerOrderId is null || order.BrokerOrderId is null || order.BrokerOrderId == brokerOrderId;
        return session.LocalOrders.ContainsKey(localOrderId)
            || session.TrackedOrders.ContainsKey(localOrderId);
    }

    /// <summary>An order that carries a label this program placed (current or legacy prefix).</summary>
    private static bool IsManagedOrder(LiveOrderDto order)
        => order.Label is { } label && BrokerOrderLabelRules.IsOwned(label);

    private static bool TryGetPositionSymbolId(LiveSessionEntry session, long positionId, out long symbolId)
    {
        symbolId = session.PositionsById.TryGetValue(positionId, out var position) ? position.SymbolId : 0L;
        return symbolId > 0;
    }

    /// <summary>The price on the broker's increment grid, the nearest step; unchanged without a price contract.</summary>
    private static decimal NormalizePrice(LiveSessionEntry session, decimal price)
    {
        if (session.PriceContract is not { IncrementRules.Length: > 0 } contract || contract.MinimumIncrement <= 0m)
            return price;
        var increment = contract.MinimumIncrement;
        return Math.Round(price / increment, MidpointRounding.AwayFromZero) * increment;
    }

    /// <summary>The session's venue id, normalized; empty when the venue is not one this program knows.</summary>
    private static string ResolveVenueId(LiveSessionEntry session)
        => TradingVenueIds.TryNormalize(GetVenueOptions(session).ProviderId ?? session.ProviderId, out var venueId)
            ? venueId
            : string.Empty;

    /// <summary>A venue that trades spot crypto pairs, whose contract size is the pair's own.</summary>
    private static bool IsSpotVenue(LiveSessionEntry session) => TradingVenueIds.IsSpotCrypto(ResolveVenueId(session));

    /// <summary>The symbol the engine's trading-hours flag is kept under.</summary>
    private static Symbol UsesSymbolTradingHoursCatalog(LiveSessionEntry session) => GetEngineSymbol(session);

    /// <summary>The venue's name as a message shows it.</summary>
    private static string GetBrokerDisplayName(LiveSessionEntry session)
    {
        var venueId = ResolveVenueId(session);
        return venueId.Length == 0 ? "The broker" : venueId;
    }

    /// <summary>An entry order whose protection names a level and whose type a broker can carry it on.</summary>
    private static bool CanCarryEntryProtection(Order order)
        => order.EntryProtection is { } protection
            && (protection.StopLoss.HasValue || protection.TakeProfit.HasValue)
            && order.Type is OrderType.Market or OrderType.Limit or OrderType.Stop;

    private static string FormatOrderProtectionIssue(LiveSessionEntry session, long orderId, string issue)
        => $"{issue} Order {orderId.ToString(CultureInfo.InvariantCulture)}, {DescribeSession(session)}.";

    /// <summary>A label part of letters, digits and underscores only: other characters become '_'.</summary>
    private static string NormalizeLabelPart(string value)
    {
        var text = new StringBuilder(value.Length);
        foreach (var character in value.Trim())
            text.Append(char.IsAsciiLetterOrDigit(character) || character == '_' ? character : '_');
        return text.ToString();
    }
}
