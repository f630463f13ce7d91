namespace WELVORO.Api.Endpoints;

/// <summary>
/// A payload PlatformContractJsonContext lists; no file of the first commit names its members.
/// </summary>
public sealed record RenameDeviceRequest;
