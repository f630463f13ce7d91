namespace WELVORO.Api.Models;

/// <summary>A span of time for which a manual-forward session has data.</summary>
public sealed record ManualForwardTimeRangeDto;
