namespace WELVORO.Core.LiveBroker;

public sealed class LiveBrokerConnectRequest
{
    public int? ProtocolVersion { get; init; }
    public bool MarketDataOnly { get; set; }
    public string? ProfileId { get; init; }
    /// <summary>
    /// JsonRequired rejects a payload that omits ProviderId with a JsonException. It only checks
    /// that the property is present, so an explicit null still gets through. The empty-string
    /// default applies only to instances built in code.
    /// </summary>
    [System.Text.Json.Serialization.JsonRequired]
    public string ProviderId { get; init; } = string.Empty;
    public string? ClientId { get; init; }
    public string? ClientSecret { get; init; }
    public string? ApiKey { get; init; }
    public string? ApiSecret { get; init; }
    public string? AccessToken { get; init; }
    public string? RefreshToken { get; init; }
    public long AccountId { get; init; }
    /// <summary>
    /// The observed Demo/Live account in a credentialed multi-account session.
    /// When this differs from AccountId, AccountId is a selector rather than the sole credential key.
    /// Older callers omit it and retain the previous single-account behavior.
    /// </summary>
    public long? CredentialCacheAccountId { get; init; }
    public string? AccountCode { get; init; }
    public bool IsDemo { get; init; }
    public string? ConnectionType { get; init; }
    public string? TwsHost { get; init; }
    public int? TwsPort { get; init; }
    public int? TwsClientId { get; init; }
    public int? TwsConnectTimeoutSeconds { get; init; }
    public bool? ConfirmPaperStopOrderDisclosure { get; init; }
    /// <summary>
    /// Explicit operator acknowledgement for cTrader Open API order commands before any
    /// broker market-data event has arrived.
    /// </summary>
    public bool? ConfirmOrdersWithoutMarketData { get; init; }
    /// <summary>
    /// Consent to re-request bracket protection when an outside cTrader deal changes a position.
    /// Null means the caller relied on the provider's documented Demo default or made no decision.
    /// </summary>
    public bool? ResizeProtectionAfterOutsideTrade { get; set; }
    public string? BaseUrl { get; init; }
    public string? WebSocketUrl { get; init; }
    public string? MarketDataBaseUrl { get; init; }
    public string? MarketDataWebSocketUrl { get; init; }
    public string? MarketDataFeed { get; init; }
    public string? SessionCookie { get; init; }
    public string? CsrfToken { get; init; }
    public string? Username { get; init; }
    public string? Password { get; init; }
    public string? SystemName { get; init; }
    public bool AllowInsecureTls { get; init; }
    /// <summary>
    /// Extended hours stay enabled unless the payload explicitly sends false.
    /// </summary>
    public bool EnableExtendedHours { get; init; } = true;
    public SimulationVenueOptions? Simulation { get; init; }
}

public sealed class LiveBrokerConnectResponse
{
    /// <summary>Missing only in a v1 peer; v2+ responses must declare their protocol generation.</summary>
    public int? ProtocolVersion { get; init; }
    /// <summary>
    /// LeaseId and SharedKey are C# required members, which System.Text.Json enforces, so
    /// deserializing a reply that lacks either one throws.
    /// </summary>
    public required string LeaseId { get; init; }
    public required string SharedKey { get; init; }
    public string ProviderId { get; init; } = string.Empty;
    public long AccountId { get; init; }
    public string? AccountCode { get; init; }
    public bool IsDemo { get; init; }
    /// <summary>
    /// Provider-defined simulated execution behavior, when the execution provider separates
    /// account mechanics from fill calibration. Null preserves the legacy capability announcement.
    /// </summary>
    public string? SimulationMode { get; init; }
    /// <summary>
    /// An omitted capability set deserializes as None, not as a null reference.
    /// </summary>
    public EntryProtectionCapabilities EntryProtectionCapabilities { get; init; }
        = EntryProtectionCapabilities.None;
    public long UpstreamGeneration { get; init; }
    /// <summary>
    /// A reply that omits UpstreamConnected reads as connected, because the serializer only assigns
    /// properties present in the JSON.
    /// </summary>
    public bool UpstreamConnected { get; init; } = true;
    public List<string>? SupportedCapabilities { get; init; }
}

public sealed class LiveBrokerSymbolIdRequest
{
    public required string SymbolName { get; init; }
}

public sealed class LiveBrokerSymbolIdResponse
{
    public long? SymbolId { get; init; }
}

public sealed class LiveBrokerSymbolRequest
{
    public long SymbolId { get; init; }
}

public sealed class LiveBrokerExpectedMarginRequest
{
    public long SymbolId { get; init; }
    /// <summary>
    /// Same rule as the other list defaults: omitted gives an empty list, explicit null gives null.
    /// </summary>
    public List<long> Volumes { get; init; } = [];
}

public sealed class LiveBrokerConfirmSpotSubscriptionResponse
{
    public required string State { get; init; }
    /// <summary>
    /// Required, so every confirmation carries the upstream generation it was observed under.
    /// </summary>
    public required long UpstreamGeneration { get; init; }
}

public sealed class LiveBrokerReconnectUpstreamRequest
{
    public required string Reason { get; init; }
}

public sealed class LiveBrokerReconnectUpstreamResponse
{
    public required bool Reconnected { get; init; }
    public required bool Throttled { get; init; }
    /// <summary>
    /// Required even when the reconnect was throttled, so callers always learn the current
    /// generation.
    /// </summary>
    public required long UpstreamGeneration { get; init; }
}

public sealed class LiveBrokerTransportStateEvent
{
    public required bool Connected { get; init; }
    public required long UpstreamGeneration { get; init; }
    public string? Reason { get; init; }
    public required DateTime OccurredAtUtc { get; init; }
}

public sealed class LiveBrokerSpotSubscriptionRestoredEvent
{
    public required long SymbolId { get; init; }
    public required DateTime OccurredAtUtc { get; init; }
}

public sealed class LiveBrokerSymbolNameResponse
{
    public string? SymbolName { get; init; }
}

public sealed class LiveBrokerAccountCurrencyResponse
{
    public required string Currency { get; init; }
}

public sealed class LiveBrokerSubscribeRequest
{
    /// <summary>
    /// An omitted list stays empty rather than null, but an explicit JSON null still replaces it.
    /// </summary>
    public List<long> SymbolIds { get; init; } = [];
    /// <summary>
    /// Timestamps are requested unless the payload explicitly sends false.
    /// </summary>
    public bool IncludeTimestamp { get; init; } = true;
}

public sealed class LiveBrokerHistoryRequest
{
    public long FromTimestamp { get; init; }
    public long ToTimestamp { get; init; }
    /// <summary>
    /// Limit is 250 when the caller omits it.
    /// </summary>
    public int Limit { get; init; } = 250;
}

public sealed class LiveBrokerCashFlowHistoryRequest
{
    /// <summary>
    /// Seven calendar days, measured as an inclusive millisecond span.
    /// </summary>
    public const long MaximumInclusiveRangeMilliseconds = 604_800_000;

    /// <summary>
    /// MaximumInclusiveRangeMilliseconds bounds this pair. Seven days is 7 × 86,400,000 ms =
    /// 604,800,000 ms.
    /// </summary>
    public long FromTimestamp { get; init; }
    public long ToTimestamp { get; init; }
}

public sealed class LiveBrokerProtoPayload
{
    public string? DataBase64 { get; init; }
    public List<LiveBrokerProtectionOrdersPayload>? ProtectionOrders { get; init; }
}

public sealed class LiveBrokerOrderHistoryResponse
{
    public List<string> OrdersBase64 { get; init; } = [];
}

public sealed class LiveBrokerDealHistoryResponse
{
    public List<string> DealsBase64 { get; init; } = [];
}

public sealed class LiveBrokerDealHistoryPageRequest
{
    public long FromTimestamp { get; init; }
    public long ToTimestamp { get; init; }
    public int PageSize { get; init; }
}

public sealed class LiveBrokerDealHistoryPageResponse
{
    public List<string> DealsBase64 { get; init; } = [];
    public bool HasMore { get; init; }
}

public sealed class LiveBrokerCashFlowHistoryResponse
{
    public List<string> CashFlowsBase64 { get; init; } = [];
}
