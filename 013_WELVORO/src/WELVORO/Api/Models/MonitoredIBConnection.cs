using System.Text.Json.Serialization;

namespace WELVORO.Api.Models;

/// <summary>
/// Unknown JSON properties make deserialization throw, so misspelled settings fail instead of
/// vanishing.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed partial record MonitoredIBConnection(
    string accountName,
    string? host,
    int? port,
    int? clientId,
    int? connectTimeoutSeconds,
    string? loginUser,
    bool enabled,
    bool useLiveMarketData,
    bool allowPaperWhileLiveMarketData,
    bool allocPaperAlgosToLive
);
