// The route tags and names that FactorRiskRunEndpoints reads from WELVORO.Api.Mapping; its route
// paths stand in ApiPaths. FactorRiskErrorCodes is the codes' own table, ErrorCodes.
global using FactorRiskErrorCodes = WELVORO.Api.Models.ErrorCodes;

namespace WELVORO.Api.Mapping;

/// <summary>OpenAPI tags of the endpoint groups.</summary>
public static class EndpointTags
{
    public const string FactorRiskRuns = "FactorRiskRuns";
}

/// <summary>Endpoint names, unique across the API.</summary>
public static class EndpointNames
{
    public const string SaveFactorRiskRun = "SaveFactorRiskRun";
    public const string ListFactorRiskRuns = "ListFactorRiskRuns";
    public const string GetFactorRiskRun = "GetFactorRiskRun";
}
