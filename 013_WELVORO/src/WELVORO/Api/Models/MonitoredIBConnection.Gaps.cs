namespace WELVORO.Api.Models;

/// <summary>
/// The connection settings that the monitored-accounts roster validates and the live service
/// turns into venue options: Web API (Client Portal) or TWS socket, with its confirmations.
/// </summary>
public sealed partial record MonitoredIBConnection
{
    public string? ConnectionType { get; init; }
    public string? TwsHost { get; init; }
    public int? TwsPort { get; init; }
    public int? TwsClientId { get; init; }
    public int? TwsConnectTimeoutSeconds { get; init; }
    public string? BaseUrl { get; init; }
    public bool AllowInsecureTls { get; init; }
    public bool? ConfirmPaperStopOrderDisclosure { get; init; }
    public bool? ConfirmOrdersWithoutMarketData { get; init; }
    public bool? ResizeProtectionAfterOutsideTrade { get; init; }
}
