namespace WELVORO.Api.Services.DevicePush;

/// <summary>A registered push device as listed to the client.</summary>
public sealed record DevicePushDeviceDto(
    string InstallationId,
    string Platform,
    string Channel,
    IReadOnlyList<string> Topics,
    bool Enabled,
    DateTime RegisteredUtc,
    DateTime? LastSeenUtc);
