/*
 * Defines a source-generated System.Text.Json context that applies one set of serialization rules
 * to the live-broker request, response and event types it lists. It also declares several of those
 * data shapes: market data faults, order book depth and market-by-order changes, trade prints,
 * account values, daily equity points and cash flows. Code that serializes or deserializes through
 * this context gets camelCase names and omitted nulls, and reads reject unknown or repeated
 * properties. The data classes hold no logic; object initializers or the deserializer fill their
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace WELVORO.Core.LiveBroker
{
    // Property names are written in camelCase, so RetryAfterMilliseconds becomes
    // retryAfterMilliseconds. Null-valued properties are left out of the output. Reading into an
    // object type throws a JsonException when the input has a property the type has no member for,
    // or names the same property twice. A field added on the sending side without a matching
    // member on the receiving type therefore breaks reads.
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, AllowDuplicateProperties = false)]
    [JsonSerializable(typeof(JsonNode))]
    [JsonSerializable(typeof(LiveBrokerWsRequest))]
    [JsonSerializable(typeof(LiveBrokerWsResponse))]
    [JsonSerializable(typeof(LiveBrokerWsEvent))]
    [JsonSerializable(typeof(LiveBrokerExecutionInventoryAdjustment))]
    [JsonSerializable(typeof(LiveBrokerProtectionOrdersPayload))]
    [JsonSerializable(typeof(LiveBrokerProtectionOrderDto))]
    [JsonSerializable(typeof(LiveBrokerExpiredContractHistoryRequest))]
    [JsonSerializable(typeof(LiveBrokerTradeTicksRequest))]
    [JsonSerializable(typeof(LiveBrokerTradeTicksResponse))]
    [JsonSerializable(typeof(LiveBrokerLatestQuoteResponse))]
    [JsonSerializable(typeof(LiveBrokerLatestQuote))]
    [JsonSerializable(typeof(LiveBrokerExpiredContractNeedDto))]
    [JsonSerializable(typeof(LiveBrokerExpiredContractHistoryResponse))]
    [JsonSerializable(typeof(LiveBrokerExpiredContractBarsDto))]
    [JsonSerializable(typeof(LiveBrokerHistoryBarDto))]
    [JsonSerializable(typeof(LiveBrokerExpiredContractGapDto))]
    [JsonSerializable(typeof(LiveBrokerContinuationRollDto))]
    [JsonSerializable(typeof(LiveBrokerConnectRequest))]
    [JsonSerializable(typeof(SimulationVenueOptions))]
    [JsonSerializable(typeof(LiveBrokerConnectResponse))]
    [JsonSerializable(typeof(BrokerEntryProtection))]
    [JsonSerializable(typeof(EntryProtectionCapabilities))]
    [JsonSerializable(typeof(LiveBrokerSymbolIdRequest))]
    [JsonSerializable(typeof(LiveBrokerSymbolIdResponse))]
    [JsonSerializable(typeof(LiveBrokerSymbolRequest))]
    [JsonSerializable(typeof(LiveBrokerExpectedMarginRequest))]
    [JsonSerializable(typeof(LiveBrokerSymbolNameResponse))]
    [JsonSerializable(typeof(LiveBrokerAccountCurrencyResponse))]
    [JsonSerializable(typeof(LiveBrokerQuantityContract))]
    [JsonSerializable(typeof(LiveBrokerPriceContract))]
    [JsonSerializable(typeof(WELVORO.Core.Models.PriceIncrementRule))]
    [JsonSerializable(typeof(LiveBrokerSubscribeRequest))]
    [JsonSerializable(typeof(LiveBrokerHistoryRequest))]
    [JsonSerializable(typeof(LiveBrokerCashFlowHistoryRequest))]
    [JsonSerializable(typeof(LiveBrokerProtoPayload))]
    [JsonSerializable(typeof(LiveBrokerOrderHistoryResponse))]
    [JsonSerializable(typeof(LiveBrokerDealHistoryResponse))]
    [JsonSerializable(typeof(LiveBrokerDealHistoryPageRequest))]
    [JsonSerializable(typeof(LiveBrokerDealHistoryPageResponse))]
    [JsonSerializable(typeof(LiveBrokerReadableDealHistoryResponse))]
    [JsonSerializable(typeof(LiveBrokerCashFlowHistoryResponse))]
    [JsonSerializable(typeof(LiveBrokerPlaceMarketOrderRequest))]
    [JsonSerializable(typeof(LiveBrokerPlacePendingOrderRequest))]
    [JsonSerializable(typeof(LiveBrokerOwnedPositionReductionRequest))]
    [JsonSerializable(typeof(LiveBrokerClosePositionRequest))]
    [JsonSerializable(typeof(LiveBrokerAmendPositionProtectionRequest))]
    [JsonSerializable(typeof(LiveBrokerAmendPendingOrderRequest))]
    [JsonSerializable(typeof(LiveBrokerCancelOrderRequest))]
    [JsonSerializable(typeof(LiveBrokerTrendbarsRequest))]
    [JsonSerializable(typeof(LiveBrokerTrendbarsResponse))]
    [JsonSerializable(typeof(LiveBrokerTickDataRequest))]
    [JsonSerializable(typeof(LiveBrokerTickDataResponse))]
    [JsonSerializable(typeof(LiveBrokerTickDto))]
    [JsonSerializable(typeof(LiveBrokerMinuteBar))]
    [JsonSerializable(typeof(LiveBrokerMarketDataFault))]
    [JsonSerializable(typeof(LiveBrokerConfirmSpotSubscriptionResponse))]
    [JsonSerializable(typeof(LiveBrokerReconnectUpstreamRequest))]
    [JsonSerializable(typeof(LiveBrokerReconnectUpstreamResponse))]
    [JsonSerializable(typeof(LiveBrokerTransportStateEvent))]
    [JsonSerializable(typeof(LiveBrokerSpotSubscriptionRestoredEvent))]
    [JsonSerializable(typeof(LiveBrokerSubscribeDepthRequest))]
    [JsonSerializable(typeof(LiveBrokerSubscribeMarketByOrderRequest))]
    [JsonSerializable(typeof(LiveBrokerFuturesContractsRequest))]
    [JsonSerializable(typeof(LiveBrokerFuturesContractSpecRequest))]
    [JsonSerializable(typeof(LiveBrokerFuturesRollRequest))]
    [JsonSerializable(typeof(LiveBrokerFuturesTickRuleDto))]
    [JsonSerializable(typeof(LiveBrokerFuturesContractDto))]
    [JsonSerializable(typeof(LiveBrokerFuturesContractsResponse))]
    [JsonSerializable(typeof(LiveBrokerFuturesContractSpecResponse))]
    [JsonSerializable(typeof(LiveBrokerFuturesRollRecommendationDto))]
    [JsonSerializable(typeof(LiveBrokerDepthLevelDto))]
    [JsonSerializable(typeof(LiveBrokerDepthEvent))]
    [JsonSerializable(typeof(LiveBrokerMarketByOrderEntryDto))]
    [JsonSerializable(typeof(LiveBrokerMarketByOrderLevelDto))]
    [JsonSerializable(typeof(LiveBrokerMarketByOrderEvent))]
    [JsonSerializable(typeof(LiveBrokerTradePrintDto))]
    [JsonSerializable(typeof(LiveBrokerTradePrintsEvent))]
    [JsonSerializable(typeof(LiveBrokerGetAccountValuesRequest))]
    [JsonSerializable(typeof(LiveBrokerGetAccountValuesResponse))]
    [JsonSerializable(typeof(LiveBrokerAccountValues))]
    [JsonSerializable(typeof(LiveBrokerEquityHistoryRequest))]
    [JsonSerializable(typeof(LiveBrokerGetDailyEquityResponse))]
    [JsonSerializable(typeof(LiveBrokerEquityPoint))]
    [JsonSerializable(typeof(LiveBrokerGetAccountCashFlowsResponse))]
    [JsonSerializable(typeof(LiveBrokerAccountCashFlow))]
    [JsonSerializable(typeof(LiveBrokerMarketDataRoute))]
    [JsonSerializable(typeof(LiveBrokerResolveMarketDataRouteRequest))]
    [JsonSerializable(typeof(LiveBrokerResolveMarketDataRouteResponse))]
    [JsonSerializable(typeof(LiveBrokerSymbolSearchRequest))]
    [JsonSerializable(typeof(LiveBrokerSymbolSearchResponse))]
    [JsonSerializable(typeof(LiveBrokerSymbolSearchResult))]
    [JsonSerializable(typeof(LiveBrokerExecutionFee))]
    [JsonSerializable(typeof(LiveBrokerExecutionFeesRequest))]
    [JsonSerializable(typeof(LiveBrokerExecutionFeesResponse))]
    [JsonSerializable(typeof(LiveBrokerAccountPositionDto))]
    [JsonSerializable(typeof(LiveBrokerOwnedEntryDto))]
    [JsonSerializable(typeof(LiveBrokerFindOwnExitOrdersRequest))]
    [JsonSerializable(typeof(LiveBrokerFindOwnExitOrdersResponse))]
    [JsonSerializable(typeof(LiveBrokerAmendOwnedPositionProtectionRequest))]
    [JsonSerializable(typeof(LiveBrokerSetResizeProtectionPolicyRequest))]
    public partial class LiveBrokerJsonContext : JsonSerializerContext
    {
    }

    /// <summary>
    /// Describes a failed market data operation. The strings start null despite their non-nullable
    /// types, and they stay null if the incoming JSON omits them, since none is marked required.
    /// </summary>
    public sealed class LiveBrokerMarketDataFault
    {
        public string FaultId { get; set; } = null!;
        public string Operation { get; set; } = null!;
        /// <summary>
        /// BrokerErrorCode is a non-nullable int, so it is written even when 0, whereas the string
        /// codes are left out when null.
        /// </summary>
        public int BrokerErrorCode { get; set; }
        public string BrokerCode { get; set; } = null!;
        public string SafeDetail { get; set; } = null!;
        public bool Retryable { get; set; }
        /// <summary>
        /// Null when no wait is given; because of WhenWritingNull the property is then absent from
        /// the JSON rather than written as null.
        /// </summary>
        public int? RetryAfterMilliseconds { get; set; }
    }

    /// <summary>
    /// Price and quantity are doubles, so decimal fractions such as 0.1 are carried as their
    /// nearest binary value.
    /// </summary>
    public sealed class LiveBrokerDepthLevelDto
    {
        public double Price { get; set; }
        public double Quantity { get; set; }
    }

    /// <summary>
    /// Depth, market-by-order and trade-print events share the same header of lease id, symbol
    /// name, quality text and reset flag, followed by their own list of entries.
    /// </summary>
    public sealed class LiveBrokerDepthEvent
    {
        public string LeaseId { get; set; } = null!;
        public string SymbolName { get; set; } = null!;
        public string Quality { get; set; } = null!;
        public bool IsReset { get; set; }
        /// <summary>
        /// Bids and Asks serialize as JSON arrays of price and quantity objects; a null list is
        /// omitted on write.
        /// </summary>
        public List<LiveBrokerDepthLevelDto> Bids { get; set; } = null!;
        public List<LiveBrokerDepthLevelDto> Asks { get; set; } = null!;
    }

    public sealed class LiveBrokerMarketByOrderEntryDto
    {
        public long OrderId { get; set; }
        /// <summary>
        /// EntryType, Side and Change are bytes, so they travel as plain JSON numbers from 0 to
        /// 255, and any value outside that range fails deserialization.
        /// </summary>
        public byte EntryType { get; set; }
        public double Price { get; set; }
        public double Quantity { get; set; }
        public bool Maker { get; set; }
    }

    public sealed class LiveBrokerMarketByOrderLevelDto
    {
        public byte Side { get; set; }
        public byte Change { get; set; }
        public int Position { get; set; }
        /// <summary>
        /// Entry is optional; when null it is dropped from the written JSON.
        /// </summary>
        public LiveBrokerMarketByOrderEntryDto? Entry { get; set; }
    }

    public sealed class LiveBrokerMarketByOrderEvent
    {
        public string LeaseId { get; set; } = null!;
        public string SymbolName { get; set; } = null!;
        public string Quality { get; set; } = null!;
        public bool IsReset { get; set; }
        /// <summary>
        /// Changes starts null until a JSON array fills it; each item is a level change whose entry
        /// may be absent.
        /// </summary>
        public List<LiveBrokerMarketByOrderLevelDto> Changes { get; set; } = null!;
    }

    public sealed class LiveBrokerTradePrintDto
    {
        /// <summary>
        /// DateTimeOffset serializes as an ISO 8601 string that includes its offset, so the broker
        /// time round-trips with the offset intact.
        /// </summary>
        public DateTimeOffset BrokerTime { get; set; }
        public double Price { get; set; }
        public double Quantity { get; set; }
        public string Condition { get; set; } = null!;
    }

    public sealed class LiveBrokerTradePrintsEvent
    {
        public string LeaseId { get; set; } = null!;
        public string SymbolName { get; set; } = null!;
        public string Quality { get; set; } = null!;
        public bool IsReset { get; set; }
        /// <summary>
        /// Prints follows the same rule: it stays null until the JSON supplies an array.
        /// </summary>
        public List<LiveBrokerTradePrintDto> Prints { get; set; } = null!;
    }

    public sealed class LiveBrokerGetAccountValuesRequest
    {
        /// <summary>
        /// Defaults to the current UTC time in Unix seconds, taken when the object is created. A
        /// deserialized request without asOfUtcUnix therefore carries the moment it was read, and a
        /// time one minute past the epoch would be 60.
        /// </summary>
        public long AsOfUtcUnix { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    public sealed class LiveBrokerGetAccountValuesResponse
    {
        /// <summary>
        /// Message starts as Ok, so the response reports Ok unless code assigns it or the JSON
        /// supplies another value.
        /// </summary>
        public string Message { get; set; } = "Ok";
        public int ReqMsgId { get; set; }
        public string SyncFamilyStatus { get; set; } = null!;
        public string HistoryStatus { get; set; } = null!;
        /// <summary>
        /// AccountValues starts null and remains null if the JSON leaves it out.
        /// </summary>
        public LiveBrokerAccountValues AccountValues { get; set; } = null!;
    }

    public sealed class LiveBrokerAccountValues
    {
        public DateTimeOffset LastRefreshedAt { get; set; }
        /// <summary>
        /// The last-success timestamps and error fields are nullable and disappear from written
        /// JSON when unset. LastRefreshedAt is a non-nullable value and is always written.
        /// </summary>
        public DateTimeOffset? LastSuccessfulFamilyRefreshAt { get; set; }
        public DateTimeOffset? LastSuccessfulHistoryRefreshAt { get; set; }
        public string? LastErrorCode { get; set; }
        public string? LastErrorMessage { get; set; }
        public double WalletBalance { get; set; }
        public double Equity { get; set; }
        public double FreeMargin { get; set; }
        public double UsedMargin { get; set; }
        public double FloatingPnl { get; set; }
        public double NetPnl { get; set; }
        public double WithdrawalAvailable { get; set; }
        public double UnfilledOrdersMargin { get; set; }
        /// <summary>
        /// MarginLevel is the only nullable amount here; a null value is omitted from the output
        /// instead of being written as zero.
        /// </summary>
        public double? MarginLevel { get; set; }
    }

    /// <summary>
    /// The required modifier forces object initializers to set all three members at compile time.
    /// System.Text.Json also treats them as required and throws on deserialization when any is
    /// missing from the JSON.
    /// </summary>
    public sealed class LiveBrokerEquityHistoryRequest
    {
        public required string AccountId { get; set; }
        public required DateTimeOffset FromUtc { get; set; }
        public required DateTimeOffset ToUtc { get; set; }
    }

    public sealed class LiveBrokerGetDailyEquityResponse
    {
        public string Message { get; set; } = "Ok";
        /// <summary>
        /// DailyEquity starts null and stays null when the response JSON omits it, unlike Message,
        /// which falls back to Ok.
        /// </summary>
        public List<LiveBrokerEquityPoint> DailyEquity { get; set; } = null!;
    }

    public sealed class LiveBrokerEquityPoint
    {
        public long UtcUnix { get; set; }
        public double Balance { get; set; }
        public double Equity { get; set; }
    }

    public sealed class LiveBrokerGetAccountCashFlowsResponse
    {
        public string Message { get; set; } = "Ok";
        /// <summary>
        /// CashFlows behaves like DailyEquity: it is null unless the JSON supplies it.
        /// </summary>
        public List<LiveBrokerAccountCashFlow> CashFlows { get; set; } = null!;
    }

    /// <summary>
    /// The nullable members OpeningBalance, Comment, BalanceVersion and ExternalNote are left out
    /// of written JSON when null. The ids, type, amount and visibility flag are always written, as
    /// 0 or false when unset.
    /// </summary>
    public sealed class LiveBrokerAccountCashFlow
    {
        public long OperationId { get; set; }
        public long OperationUtcUnix { get; set; }
        public int OperationType { get; set; }
        public double Amount { get; set; }
        public double? OpeningBalance { get; set; }
        public long TransactionId { get; set; }
        public string? Comment { get; set; }
        public bool CommentVisible { get; set; }
        public string? BalanceVersion { get; set; }
        public long? ExternalNote { get; set; }
    }
}
