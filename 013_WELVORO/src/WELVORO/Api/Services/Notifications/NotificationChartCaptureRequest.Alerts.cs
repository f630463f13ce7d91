using WELVORO.Api.Models;

namespace WELVORO.Api.Services.Notifications;

/// <summary>
/// The compact chart payload of a standalone alert's delivery: the symbol, its window and the
/// alert's indicators, without a screener row or captured bars.
/// </summary>
public sealed partial record NotificationChartCaptureRequest
{
    public NotificationChartCaptureRequest()
        : this("", default, null, null, null, null, null, null, null, null, null, 0, [], [], [], [], null!, new Dictionary<string, string>())
    {
    }

    public string? Range { get; init; }
    public string? ChartWindowRangeLabel { get; init; }
    public int? ChartWindowSeconds { get; init; }
    public List<StandaloneAlertIndicator>? Indicators { get; init; }
    public string? ChartWindow { get; init; }
}
