namespace WELVORO.Api.Services.Notifications;

/// <summary>The kinds of data source a standalone alert's market resolves to.</summary>
public static class AlertChartSourceTypes
{
    public const string Simulation = "simulation";
    public const string CTrader = "ctrader";
    public const string Massive = "massive";
    public const string Provider = "provider";
}
