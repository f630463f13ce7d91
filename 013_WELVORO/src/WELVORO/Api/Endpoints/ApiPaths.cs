namespace WELVORO.Api.Endpoints;

/// <summary>Route prefixes that endpoint groups share.</summary>
public static class ApiPaths
{
    /// <summary>The sent-alert history, named like its data folder (sent-alerts).</summary>
    public const string SentAlerts = "/api/sent-alerts";
}
