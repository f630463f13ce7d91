namespace WELVORO.Api.Models;

/// <summary>A strategy to run in a new manual-forward session.</summary>
public sealed record ManualForwardStrategyRequest;
