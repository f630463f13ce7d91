namespace WELVORO.Api.Models;

/// <summary>A worker's answer to a live broker-account action.</summary>
public sealed record LiveBrokerAccountActionResponse;
