using System.Globalization;
using System.Text;
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Core.Events;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.InteractiveBrokers;

namespace WELVORO.Api.Services;

/// <summary>
/// The helpers that read the service's fields (the catalogs, the broker action map, the logger
/// factory, the socket handler, the proximity window).
/// </summary>
public sealed partial class LiveTradingService
{
    /// <summary>The broker symbol id of an order found by its local id or its broker id.</summary>
    private static bool TryGetOrderSymbolId(LiveSessionEntry session, long orderId, out long symbolId)
    {
        symbolId = 0;
        var order = session.Orders.TryGetValue(orderId, out var byLocalId)
            ? byLocalId
            : session.Orders.Values.FirstOrDefault(candidate => candidate.BrokerOrderId == orderId);
        return order is not null && TryMatchSymbolId(session, order.Symbol, out symbolId);
    }

    /// <summary>Whether the action's requirement list (the broker action map) names the parameter.</summary>
    private static bool ActionRequires(string action, string parameter)
        => BrokerActionMap is not null
            && BrokerActionMap.TryGetValue(action, out var required)
            && required.Contains(parameter, StringComparer.OrdinalIgnoreCase);

    private static bool AcceptsLimitPrice(string action) => ActionRequires(action, Localization.Messages.ErrorText.ajf());

    private static bool AcceptsEntryPrice(string action) => ActionRequires(action, Localization.Messages.ErrorText.BEM());

    private static bool AcceptsStopDistance(string action) => ActionRequires(action, Localization.Messages.ErrorText.cdQ());

    private static bool AcceptsTargetDistance(string action) => ActionRequires(action, Localization.Messages.ErrorText.duj());

    /// <summary>An action that names no action, or one that moves a stop or a target, may edit protection orders.</summary>
    private static bool MayEditProtectionOrders(string? actionId)
        => actionId is null || AcceptsStopDistance(actionId) || AcceptsTargetDistance(actionId);

    /// <summary>The symbol's properties from the catalog, under the session's venue.</summary>
    private SymbolProperties GetSymbolProperties(LiveSessionEntry session)
        => SymbolPropertiesDatabase.GetSymbolProperties(session.Symbol.Ticker, ResolveVenueId(session));

    /// <summary>
    /// The engine's trading-hours predicates from the trading-hours definitions of the session's
    /// venue: open as the resolved market state says, and enforced for every symbol.
    /// </summary>
    private (Func<Symbol, DateTime, bool>? IsOpen, Func<Symbol, bool>? Enforce) ResolveTradingHoursPredicates(LiveSessionEntry session)
    {
        var market = ResolveVenueId(session);
        if (market.Length == 0)
            return (null, null);
        var resolver = new WELVORO.Api.Services.Instruments.TradingHoursResolutionService(
            SymbolPropertiesDatabase,
            TradingHoursDefinitionStore,
            Microsoft.Extensions.Options.Options.Create(TradingConfiguration));
        return ((symbol, atUtc) => resolver.GetMarketState(market, symbol.Ticker, atUtc, TimeSpan.Zero).IsOpen, _ => true);
    }

    /// <summary>The window after a close in which extended-hours trading stays open, as long as the pre-open window.</summary>
    private static TimeSpan PostCloseWindow => ProximityThreshold;

    /// <summary>Whether a terminal is connected to receive the session's quotes.</summary>
    private bool HasLiveQuoteListeners(LiveSessionEntry session) => WebSocketHandler?.HasClients == true;

    private InteractiveBrokersDataService CreateInteractiveBrokersDataService(InteractiveBrokersConfiguration configuration)
        => new(configuration, TradingConfiguration.DataFolder, LoggerFactory);
}
