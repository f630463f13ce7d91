namespace WELVORO.Api.Services.DevicePush;

/// <summary>
/// The APNs settings: the signing keys of the production and sandbox environments and the team id.
/// The hosts are the push service's addresses.
/// </summary>
public sealed class DevicePushOptions
{
    public const string Production = "production";
    public const string Sandbox = "sandbox";

    public static string ApnsHost { get; set; } = "https://api.push.apple.com";
    public static string ApnsSandboxHost { get; set; } = "https://api.sandbox.push.apple.com";

    public string ApnsTeamId { get; init; } = string.Empty;
    public string ApnsKeyId { get; init; } = string.Empty;
    public string ApnsKeyPath { get; init; } = string.Empty;
    public string ApnsSandboxKeyId { get; init; } = string.Empty;
    public string ApnsSandboxKeyPath { get; init; } = string.Empty;

    /// <summary>The sandbox has its own key only when both its id and its file are set.</summary>
    public bool ApnsSandboxConfigured => !string.IsNullOrWhiteSpace(ApnsSandboxKeyId) && !string.IsNullOrWhiteSpace(ApnsSandboxKeyPath);
}
