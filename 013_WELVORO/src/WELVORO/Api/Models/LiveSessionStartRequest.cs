/*
 * Holds everything a live session is started or reconfigured with: algorithm and symbol, the
 * broker, data feed and historical data providers with their symbols and connection settings, the
 * account choice, sizing options, per-venue options, and the lists of execution accounts, feeds,
 * instruments and currency routes. Its properties have public setters, so the same object can be
 * edited after binding.
 */
using System.Text.Json.Serialization;
using WELVORO.Core.LiveBroker;

namespace WELVORO.Api.Models;

/// <summary>
/// Body of a live session start, preflight and configuration update; also what the saved settings
/// and the audit store keep. Secrets (tokens, keys, cookies) travel here and are redacted before saving.
/// </summary>
public sealed class LiveSessionStartRequest
{
    public string? SessionKind { get; set; }
    public string? Algorithm { get; set; }
    public string? Symbol { get; set; }
    public string? DataResolution { get; set; }
    /// <summary>
    /// Values are typed as object, so when System.Text.Json binds them each arrives as a
    /// JsonElement and must be converted before use.
    /// </summary>
    public Dictionary<string, object>? Parameters { get; set; }
    public string? RunOn { get; set; }
    public string? InstanceKey { get; set; }
    public string? RecoveryMode { get; set; }
    public decimal? Weight { get; set; }
    public decimal? StartingCash { get; set; }
    public string? BrokerId { get; set; }
    public string? DataFeedId { get; set; }
    public string? HistoricalDataProviderId { get; set; }
    public string? HistoricalAdjustmentMode { get; set; }
    /// <summary>
    /// Not nullable: a body without it binds to 0, not null.
    /// </summary>
    public long AccountId { get; set; }
    public string? AccountCode { get; set; }
    /// <summary>
    /// Defaults to true, so a body that omits it asks for a demo account; a live account needs
    /// IsDemo set to false explicitly.
    /// </summary>
    public bool IsDemo { get; set; } = true;
    public string? ConnectionType { get; set; }
    public string? BrokerSymbol { get; set; }
    public string? LiveDataSymbol { get; set; }
    public string? HistoricalDataSymbol { get; set; }
    /// <summary>
    /// The list members start empty, so a body that omits them never leaves them null.
    /// </summary>
    public List<string> AdditionalSymbols { get; set; } = [];
    public string? ClientId { get; set; }
    public string? ClientSecret { get; set; }
    public string? ApiKey { get; set; }
    public string? ApiSecret { get; set; }
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    public string? SessionCookie { get; set; }
    public string? CsrfToken { get; set; }
    public string? BaseUrl { get; set; }
    public string? WebSocketUrl { get; set; }
    public string? MarketDataBaseUrl { get; set; }
    public string? MarketDataWebSocketUrl { get; set; }
    public string? MarketDataFeed { get; set; }
    public string? TwsHost { get; set; }
    public int? TwsPort { get; set; }
    public int? TwsClientId { get; set; }
    /// <summary>
    /// These flags are nullable, so null means the body said nothing, which differs from an
    /// explicit false.
    /// </summary>
    public bool? ConfirmPaperStopOrderDisclosure { get; set; }
    public bool? ConfirmOrdersWithoutMarketData { get; set; }
    public bool? ResizeProtectionAfterOutsideTrade { get; set; }
    public bool? EnableExtendedHours { get; set; }
    /// <summary>
    /// A plain bool, so when absent it is false.
    /// </summary>
    public bool BackfillMissingHistory { get; set; }
    public decimal? ContractSize { get; set; }
    /// <summary>
    /// Fixed-risk sizing uses an amount, a currency and a round-down flag; FixedRiskAmount is not
    /// nullable and is 0 when unset, whereas FixedMarginAmount may stay null.
    /// </summary>
    public bool EnableFixedRiskSizing { get; set; }
    public decimal FixedRiskAmount { get; set; }
    public string? FixedRiskCurrency { get; set; }
    public bool FixedRiskRoundDown { get; set; }
    public bool EnableFixedMarginSizing { get; set; }
    public decimal? FixedMarginAmount { get; set; }
    public LiveVenueConnectionOptions? BrokerVenueOptions { get; set; }
    public LiveVenueConnectionOptions? DataFeedVenueOptions { get; set; }
    public LiveVenueConnectionOptions? HistoricalDataVenueOptions { get; set; }
    public List<LiveExecutionAccountRequest> ExecutionAccounts { get; set; } = [];
    public List<LiveDataFeedRequest> DataFeeds { get; set; } = [];
    /// <summary>
    /// Unlike the other lists, nullable with no default, so a missing list stays null and can be
    /// told apart from an empty one.
    /// </summary>
    public List<LiveSessionInstrumentRequest>? Instruments { get; set; }
    public List<LiveCurrencyConversionRouteRequest> CurrencyConversionRoutes { get; set; } = [];
    public List<string> ConfirmedLiveAccountIds { get; set; } = [];
    public string? ApprovalToken { get; set; }
    public string? ExpectedUnconfirmedUserId { get; set; }
    /// <summary>Set only by the audit store when it reads back a legacy request; never read from JSON.</summary>
    [JsonIgnore]
    public ApprovalLegacy? TrustedLegacyApproval { get; set; }
}
/// <summary>
/// A strategy run's request recorded before approval tokens existed, trusted as approved.
/// </summary>
public sealed record ApprovalLegacy(string StrategyRunId, string OriginalRequestJson);
