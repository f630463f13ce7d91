namespace WELVORO.Api.Models;

/// <summary>One point of a manual-forward session's equity curve.</summary>
public sealed record ManualForwardEquityPointDto;
