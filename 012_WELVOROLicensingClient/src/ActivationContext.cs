using LicenseDenialCodes;

namespace WELVORO.Engine.Native.Contracts;

/// <summary>
/// The license server, installation and licence that one activation attempt works with, and the
/// tests that pick remembered installations for it.
/// </summary>
internal sealed class ActivationContext
{
    public string Authority { get; set; } = string.Empty;
    public string InstallationId { get; set; } = string.Empty;
    public string? LicenseId { get; set; }
    public string? ExpectedLicenseId { get; set; }

    public bool MatchesAuthority(LicenseIdentity installation) =>
        string.Equals(installation.Authority, Authority, StringComparison.OrdinalIgnoreCase);

    public bool MatchesOtherInstallation(LicenseIdentity installation) =>
        !string.Equals(installation.InstallationId, InstallationId, StringComparison.Ordinal);

    public bool MatchesLicenseId(LicenseIdentity installation) =>
        LicenseId is not null && string.Equals(installation.LicenseId, LicenseId, StringComparison.Ordinal);

    public bool MatchesAuthorityAndInstallation(LicenseIdentity installation) =>
        MatchesAuthority(installation) && !MatchesOtherInstallation(installation);
}
