namespace WELVORO.Api.Endpoints;

/// <summary>Route prefixes that endpoint groups share.</summary>
public static class ApiPaths
{
    /// <summary>The sent-alert history, named like its data folder (sent-alerts).</summary>
    public const string SentAlerts = "/api/sent-alerts";

    /// <summary>Saved factor-risk runs, beside the risk-run group (/risk-runs).</summary>
    public const string FactorRiskRuns = "/factor-risk-runs";

    /// <summary>The group's own root.</summary>
    public const string FactorRiskRunsRoot = "";

    /// <summary>One run of a group, by its id.</summary>
    public const string RunByIdPath = "/{id}";
}
