namespace WELVORO.Api.Models;

/// <summary>A strategy named in a manual-forward preflight check.</summary>
public sealed record ManualForwardPreflightStrategyInput;
