using WELVORO.Api.Services.Notifications;

namespace WELVORO.Api.Models;

// The requests and responses of the standalone alert routes (StandaloneAlertEndpoints).

public sealed record StandaloneAlertsResponse
{
    public List<StandaloneAlertDto> Alerts { get; init; } = [];
}

/// <summary>An indicator a new alert can read: a loaded plug-in algorithm and its settable properties.</summary>
public sealed record StandaloneAlertIndicatorSource
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Type { get; init; } = "";
    public Dictionary<string, object?> Properties { get; init; } = [];
}

public sealed record StandaloneAlertCatalogResponse
{
    public List<StandaloneAlertIndicatorSource> Indicators { get; init; } = [];
}

/// <summary>One delivery of an alert notification to one channel, and the chart it was sent with.</summary>
public sealed record StandaloneAlertDelivery
{
    public string Id { get; init; } = "";
    public string AlertId { get; init; } = "";
    public string Channel { get; init; } = "";
    public string Status { get; init; } = "";
    public string? Error { get; init; }
    public string Message { get; init; } = "";
    public DateTime SentAtUtc { get; init; }
    public string? RetryOf { get; init; }
    public StandaloneAlertChartArtifact? Chart { get; init; }
}

/// <summary>The compact chart payload captured with a delivery.</summary>
public sealed record StandaloneAlertChartArtifact
{
    public string Symbol { get; init; } = "";
    public string? Range { get; init; }
    public string? ChartWindowRangeLabel { get; init; }
    public int? ChartWindowSeconds { get; init; }
    public List<StandaloneAlertIndicator> Indicators { get; init; } = [];
    public string? ChartWindow { get; init; }
}

public sealed record StandaloneAlertHistoryResponse
{
    public List<StandaloneAlertDelivery> Deliveries { get; init; } = [];
}

public sealed record StandaloneAlertBulkRequest
{
    public List<StandaloneAlertDefinition> Alerts { get; init; } = [];

    /// <summary>Where the alerts come from; "notification" marks the shared notification-flow alerts.</summary>
    public string? Origin { get; init; }
}

public sealed record StandaloneAlertBulkResponse
{
    public List<StandaloneAlertBulkItem> Items { get; init; } = [];
    public int Created { get; init; }
    public int Updated { get; init; }
    public int Removed { get; init; }
    public int Rejected { get; init; }
}

public sealed record StandaloneAlertStateRequest
{
    public bool Enabled { get; init; }
}

public sealed record StandaloneAlertBulkStateRequest
{
    public List<string> Ids { get; init; } = [];

    /// <summary>enable, disable or toggle.</summary>
    public string Action { get; init; } = "";
}

public sealed record StandaloneAlertBulkStateResponse
{
    public List<StandaloneAlertDto> Alerts { get; init; } = [];
    public List<string> NotFound { get; init; } = [];
}

public sealed record StandaloneAlertTestRequest
{
    public string AlertId { get; init; } = "";
    public string Channel { get; init; } = "";
}

public sealed record StandaloneAlertRetryRequest
{
    public string Channel { get; init; } = "";
}

public sealed record StandaloneAlertPreviewRequest
{
    public StandaloneAlertDefinition? Definition { get; init; }
}

/// <summary>
/// One run of an unsaved definition: whether it is valid, the data source its market resolves to,
/// whether the source lists its symbol, and whether the last price seen for it would fire it.
/// </summary>
public sealed record StandaloneAlertPreviewResponse
{
    public bool Valid { get; init; }
    public string? Error { get; init; }
    public string? SourceType { get; init; }
    public bool? SymbolListed { get; init; }
    public decimal? LastPrice { get; init; }
    public bool? WouldTrigger { get; init; }
}

/// <summary>The runtime chart source an alert's market resolves to, for the UI's /ws/data.</summary>
public sealed record StandaloneAlertChartSource
{
    public string SourceType { get; init; } = "";
    public string ProviderId { get; init; } = "";
    public long AccountId { get; init; }
    public string? AccountCode { get; init; }
    public bool IsDemo { get; init; }
}
