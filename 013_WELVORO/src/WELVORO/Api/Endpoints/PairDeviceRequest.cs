namespace WELVORO.Api.Endpoints;

/// <summary>
/// A payload PlatformContractJsonContext lists; it has no members.
/// </summary>
public sealed record PairDeviceRequest;
