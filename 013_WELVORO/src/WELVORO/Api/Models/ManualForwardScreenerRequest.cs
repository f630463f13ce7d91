namespace WELVORO.Api.Models;

/// <summary>A screener to run in a new manual-forward session.</summary>
public sealed record ManualForwardScreenerRequest;
