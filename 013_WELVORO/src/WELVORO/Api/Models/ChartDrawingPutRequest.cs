namespace WELVORO.Api.Models;

/// <summary>The body of a request that creates or replaces a chart drawing.</summary>
public sealed record ChartDrawingPutRequest;
