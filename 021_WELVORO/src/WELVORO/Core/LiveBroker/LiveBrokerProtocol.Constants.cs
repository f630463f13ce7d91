/*
 * Holds the constants of the local broker wire protocol: the protocol version, the shared-secret
 * header name, message size and page limits, message kinds, operation names, event names and
 * balance kinds. Both ends must use the same literals, so changing any value changes what is sent
 * and breaks a peer still using the old text.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WELVORO.Core.LiveBroker;

public static class LiveBrokerProtocol
{
    /// <summary>
    /// As a const, this number is copied into other assemblies at build time, so they must be
    /// rebuilt to see a new version.
    /// </summary>
    public const int Version = 17;
    /// <summary>
    /// Only the header name lives here; the secret value itself is not part of this class.
    /// </summary>
    public const string SharedSecretHeader = "X-WELVORO-Broker-Secret";
    /// <summary>
    /// 1024 * 1024 = 1,048,576 bytes, one MiB per message; client and server caps are separate
    /// constants, so either can change without touching the other.
    /// </summary>
    public const int MaximumClientMessageBytes = 1024 * 1024;
    public const int MaximumServerMessageBytes = 1024 * 1024;
    /// <summary>
    /// Caps items per historical page: a history of 20,000 items needs at least three pages (8,192
    /// + 8,192 + 3,616).
    /// </summary>
    public const int MaximumHistoricalItemsPerPage = 8192;
}

public static class LiveBrokerExecutionMarkers
{
    public const string BaselineReflected = "BASELINE_REFLECTED";
}

public static class LiveBrokerOwnedPositionReductionOutcomes
{
    public const string SatisfiedByProtectiveFills = "OWNED_REDUCTION_SATISFIED_BY_PROTECTIVE_FILLS";
}

public static class LiveBrokerMessageTypes
{
    /// <summary>
    /// The three message kinds; operation and event names below are separate sets of strings.
    /// </summary>
    public const string Request = "request";
    public const string Response = "response";
    public const string Event = "event";
}

public static class LiveBrokerOperations
{
    /// <summary>
    /// Operation names are lower snake_case literals; adding an operation needs the identical
    /// string on both ends.
    /// </summary>
    public const string Connect = "connect";
    public const string Disconnect = "disconnect";
    public const string GetSymbolId = "get_symbol_id";
    public const string GetSymbolName = "get_symbol_name";
    public const string GetSymbolDetails = "get_symbol_details";
    public const string GetQuantityContract = "get_quantity_contract";
    public const string GetPriceContract = "get_price_contract";
    public const string GetExpectedMargin = "get_expected_margin";
    public const string GetOrderHistory = "get_order_history";
    public const string GetDealHistory = "get_deal_history";
    public const string GetDealHistoryPage = "get_deal_history_page";
    public const string GetCashFlowHistory = "get_cash_flow_history";
    public const string SubscribeSpots = "subscribe_spots";
    public const string UnsubscribeSpots = "unsubscribe_spots";
    public const string SubscribeMinuteBars = "subscribe_minute_bars";
    public const string UnsubscribeMinuteBars = "unsubscribe_minute_bars";
    public const string ConfirmAlpacaMarketData = "confirm_alpaca_market_data";
    public const string Reconcile = "reconcile";
    public const string GetTrader = "get_trader";
    public const string GetAccountCurrency = "get_account_currency";
    public const string PlaceMarketOrder = "place_market_order";
    public const string PlacePendingOrder = "place_pending_order";
    public const string ReduceOwnedPosition = "reduce_owned_position";
    public const string ClosePosition = "close_position";
    public const string ClosePositionVolume = "close_position_volume";
    public const string AmendPositionProtection = "amend_position_protection";
    public const string AmendPendingOrder = "amend_pending_order";
    public const string CancelOrder = "cancel_order";
    public const string ResetSimulationState = "reset_simulation_state";
    public const string GetTrendbars = "get_trendbars";
    public const string GetTickData = "get_tick_data";
    public const string ConfirmSpotSubscription = "confirm_spot_subscription";
    public const string ReconnectUpstream = "reconnect_upstream";
    public const string SubscribeDepth = "subscribe_depth";
    public const string UnsubscribeDepth = "unsubscribe_depth";
    public const string SubscribeMarketByOrder = "subscribe_market_by_order";
    public const string UnsubscribeMarketByOrder = "unsubscribe_market_by_order";
    public const string SubscribeTradePrints = "subscribe_trade_prints";
    public const string UnsubscribeTradePrints = "unsubscribe_trade_prints";
    public const string GetFuturesContracts = "get_futures_contracts";
    public const string GetFuturesContractSpec = "get_futures_contract_spec";
    public const string GetFuturesRollRecommendation = "get_futures_roll_recommendation";
    public const string GetProtectionOrders = "get_protection_orders";
    public const string GetExpiredContractHistory = "get_expired_contract_history";

    public const string GetTradeTicks = "get_trade_ticks";
    public const string GetLatestQuote = "get_latest_quote";
    public const string GetAccountValues = "get_account_values";
    public const string GetDailyEquity = "get_daily_equity";
    public const string GetAccountCashFlows = "get_account_cash_flows";
    public const string ResolveMarketDataRoute = "resolve_market_data_route";
    public const string SearchSymbols = "search_symbols";
    public const string GetExecutionFees = "get_execution_fees";
    public const string GetReadableDealHistory = "get_readable_deal_history";
    public const string ReadAccountPosition = "read_account_position";
    public const string FindOwnExitOrders = "find_own_exit_orders";
    public const string AmendOwnedPositionProtection = "amend_owned_position_protection";
    public const string SetResizeProtectionPolicy = "set_resize_protection_policy";

}

public static class LiveBrokerEvents
{
    /// <summary>
    /// Event names follow the same snake_case style and form their own set, apart from operation
    /// names.
    /// </summary>
    public const string Spot = "spot";
    public const string MinuteBar = "minute_bar";
    public const string MarketDataFault = "market_data_fault";
    public const string Execution = "execution";
    public const string ExecutionInventoryAdjustment = "execution_inventory_adjustment";
    public const string OrderError = "order_error";
    public const string TransportState = "transport_state";
    public const string SpotSubscriptionRestored = "spot_subscription_restored";
    public const string Depth = "depth";
    public const string MarketByOrder = "market_by_order";
    public const string TradePrints = "trade_prints";
    public const string ProtectionOrders = "protection_orders";

    /// <summary>
    /// Pairs with the AccountPositionChanged event declared on ILiveBrokerAccountPositions.
    /// </summary>
    public const string AccountPositionChanged = "account_position_changed";
}

public static class LiveBrokerBalanceKinds
{
    /// <summary>
    /// Balance kind names; like the other constants here, they are matched as exact strings.
    /// </summary>
    public const string Balance = "balance";
    public const string Equity = "equity";
    public const string Cash = "cash";
}
