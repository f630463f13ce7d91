namespace WELVORO.Licensing.Client;

/// <summary>
/// How a native licence proof binds the build identity's state storage: to a store package family,
/// to a package manifest hash, or to file hashes kept in the user's protected registry.
/// </summary>
public static class WelvoroBuildIdentityStateStorageBinding
{
    public const string ExpectedMsixPackageFamilyName = "expected-msix-package-family-name";
    public const string ExpectedPackageManifestHash = "expected-package-manifest-hash";
    public const string ProtectedUserRegistryFileHashBound = "protected-user-registry-file-hash-bound";
}
