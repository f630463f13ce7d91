using System.Collections.Generic;
using System.Text.Json.Serialization;
using WELVORO.BrokerManager.Models;
using WELVORO.BrokerManager.Services;

namespace WELVORO.BrokerManager.Serialization
{
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    )]
    [JsonSerializable(typeof(BrokerManagerRootResponse))]
    [JsonSerializable(typeof(BrokerManagerHealthResponse))]
    [JsonSerializable(typeof(BrokerRelayMetricsResponse))]
    [JsonSerializable(typeof(RelayMonitorMetricsSnapshot))]
    [JsonSerializable(typeof(RelayMonitorEventMessage))]
    [JsonSerializable(typeof(RelayMonitorClientInfo))]
    [JsonSerializable(typeof(RelayMonitorLeaseInfo))]
    [JsonSerializable(typeof(List<RelayMonitorClientInfo>))]
    [JsonSerializable(typeof(RithmicManagerSessionRequest))]
    [JsonSerializable(typeof(RithmicManagerConnectRequest))]
    [JsonSerializable(typeof(RithmicManagerSystemsRequest))]
    [JsonSerializable(typeof(RithmicManagerSystemsResponse))]
    [JsonSerializable(typeof(RithmicManagerErrorResponse))]
    [JsonSerializable(typeof(RithmicManagerStatusResponse))]
    [JsonSerializable(typeof(RithmicManagerPlantStatus))]
    [JsonSerializable(typeof(RithmicManagerAccountStatus))]
    [JsonSerializable(typeof(CqgManagerSessionRequest))]
    [JsonSerializable(typeof(CqgManagerConnectRequest))]
    [JsonSerializable(typeof(CqgManagerErrorResponse))]
    [JsonSerializable(typeof(CqgManagerStatusResponse))]
    [JsonSerializable(typeof(CqgManagerAccountStatus))]
    public partial class BrokerManagerJsonSerializerContext : JsonSerializerContext
    {
    }
}
