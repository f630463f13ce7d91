namespace WELVORO.Core.Configuration;

/// <summary>
/// The licence signing key the runtime trusts. The product's key is not part of the project, so
/// no key is trusted here and no licence proof verifies: the licence check stays in force.
/// </summary>
public static class RuntimeLicensingTrustStore
{
    public const string CurrentLicenseKeyId = "";

    public const string CurrentLicensePublicKey = "";
}
