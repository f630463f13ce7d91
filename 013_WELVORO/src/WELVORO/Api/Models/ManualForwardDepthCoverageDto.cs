namespace WELVORO.Api.Models;

/// <summary>The market-depth recordings available to a manual-forward replay.</summary>
public sealed record ManualForwardDepthCoverageDto;
