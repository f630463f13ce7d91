namespace WELVORO.Api.Models;

/// <summary>The body of a request that creates or replaces a chart workspace.</summary>
public sealed record WorkspaceChartsPutRequest;
