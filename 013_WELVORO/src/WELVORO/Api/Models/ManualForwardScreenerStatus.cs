namespace WELVORO.Api.Models;

/// <summary>The state of a screener running in a manual-forward session.</summary>
public sealed record ManualForwardScreenerStatus;
