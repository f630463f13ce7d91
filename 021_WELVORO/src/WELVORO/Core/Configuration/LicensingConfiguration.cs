/*
 * Licensing settings with defaults, plus a helper that seeds the public key list from
 * RuntimeLicensingTrustStore. Each LicensingConfiguration gets its own list from CreatePublicKeys,
 * so editing one instance's keys leaves other instances unchanged.
 */
namespace WELVORO.Core.Configuration;

public sealed class LicensingConfiguration
{
    public bool Enabled { get; set; } = true;

    public string? ServerUrl { get; set; }

    public string OAuthClientId { get; set; } = "";

    public string ProductId { get; set; } = "";

    /// <summary>
    /// This default and the manifest file name both come from ApplicationBuildProfile constants.
    /// </summary>
    public string BuildChannel { get; set; } = ApplicationBuildProfile.BuildChannel;

    public int OfflineWindowDays { get; set; } = 7;

    public int RefreshIntervalHours { get; set; } = 24;

    public int WarningWindowHours { get; set; } = 48;

    public int ClockSkewMinutes { get; set; } = 60;

    /// <summary>
    /// The escaped backslash makes this the relative path data\licensing.
    /// </summary>
    public string CacheFolder { get; set; } = "data\\licensing";

    public string BuildManifestFileName { get; set; } = ApplicationBuildProfile.BuildManifestFileName;

    /// <summary>
    /// These three flags default to false.
    /// </summary>
    public bool RequireLicenseForNativeEngine { get; set; }

    public bool EnforceIntegrityChecks { get; set; }

    public bool AllowDeveloperOverride { get; set; }

    public string? ExpectedHostSignerThumbprint { get; set; }

    public string? ExpectedDllSignerThumbprint { get; set; }

    /// <summary>
    /// Filled when the object is built, so every instance starts with one key entry unless
    /// replaced.
    /// </summary>
    public List<LicensingPublicKeyConfiguration> PublicKeys { get; set; } = LicensingTrustedKeyDefaults.CreatePublicKeys();
}

public sealed class LicensingPublicKeyConfiguration
{
    public string KeyId { get; set; } = "";

    public string Algorithm { get; set; } = "RSA-SHA256";

    public string PublicKey { get; set; } = "";
}

public static class LicensingTrustedKeyDefaults
{
    /// <summary>
    /// The collection expression builds a new one-element list on each call, holding the current
    /// key id and public key tagged RSA-SHA256.
    /// </summary>
    public static List<LicensingPublicKeyConfiguration> CreatePublicKeys()
    {
        return
        [
            new LicensingPublicKeyConfiguration
            {
                KeyId = RuntimeLicensingTrustStore.CurrentLicenseKeyId,
                Algorithm = "RSA-SHA256",
                PublicKey = RuntimeLicensingTrustStore.CurrentLicensePublicKey
            }
        ];
    }
}
