using System.Text.Json.Serialization;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Core.Configuration;

namespace WELVORO.Api.Serialization;

/// <summary>
/// The API's shared source-generated JSON metadata for its settings stores and request bodies.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, UseStringEnumConverter = true)]
[JsonSerializable(typeof(List<WorkspaceChartsRecord>))]
[JsonSerializable(typeof(List<ChartDrawingRecord>))]
[JsonSerializable(typeof(MarketDepthRecordingConfigDto))]
[JsonSerializable(typeof(WELVORO.Api.Services.AlpacaMarketDataFeedUpdateRequest))]
[JsonSerializable(typeof(WELVORO.Api.Services.AlpacaMarketDataFeedResponse))]
[JsonSerializable(typeof(RelaySettingsOverride))]
[JsonSerializable(typeof(List<RemoteWorkerConfiguration>))]
[JsonSerializable(typeof(LiveReleaseCheckpoint))]
[JsonSerializable(typeof(LiveSessionStartRequest))]
[JsonSerializable(typeof(LiveSessionSnapshotResponse))]
[JsonSerializable(typeof(FleetRiskLimitsDto))]
[JsonSerializable(typeof(LiveBrokerAccountActionRequest))]
[JsonSerializable(typeof(LiveManualOverrideRequest))]
[JsonSerializable(typeof(BacktestFillStyleSettingsDto))]
[JsonSerializable(typeof(BrokerPositionAccountDto))]
[JsonSerializable(typeof(CqgApiErrorResponse))]
[JsonSerializable(typeof(TradingAccountSettingsUpdateRequest))]
[JsonSerializable(typeof(TradingAccountOneClickBulkRequest))]
[JsonSerializable(typeof(LiveFlattenAllRequest))]
[JsonSerializable(typeof(LiveKillSwitchRequest))]
[JsonSerializable(typeof(LiveStaleQuoteOverrideSendRequest))]
[JsonSerializable(typeof(LiveSessionStopRequest))]
[JsonSerializable(typeof(LiveSessionPauseRequest))]
[JsonSerializable(typeof(MonitoredBrokerAccountUpdateRequest))]
[JsonSerializable(typeof(MonitoredBrokerAccountsBulkRequest))]
[JsonSerializable(typeof(MassiveSettingsUpdateRequest))]
[JsonSerializable(typeof(AlpacaAccountCheckRequest))]
[JsonSerializable(typeof(BacktestHistoryEntry))]
public partial class WelvoroJsonSerializerContext : JsonSerializerContext
{
}
