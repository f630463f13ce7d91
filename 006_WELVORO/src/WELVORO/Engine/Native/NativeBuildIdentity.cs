/*
 * Carries the outcome of binding checks on a native build: flags for the host, managed assembly,
 * DLL and package, their file hashes and signing thumbprints, and an error code. Every string
 * defaults to empty rather than null, and all members are init-only.
 */
namespace WELVORO.Engine.Native;

public sealed class NativeBuildIdentity
{
    public bool HostBound { get; init; }
    public bool ManagedAssemblyBound { get; init; }
    public bool DllBound { get; init; }
    public bool HostSignatureValid { get; init; }
    public bool DllSignatureValid { get; init; }
    public string HostFileHash { get; init; } = string.Empty;
    public string ManagedAssemblyFileHash { get; init; } = string.Empty;
    public string DllFileHash { get; init; } = string.Empty;
    public string HostSigningThumbprint { get; init; } = string.Empty;
    public string DllSigningThumbprint { get; init; } = string.Empty;
    public string ErrorCode { get; init; } = string.Empty;
    public bool PackageBound { get; init; }
    public string PackageManifestHash { get; init; } = string.Empty;
    public string StorePackageFamilyName { get; init; } = string.Empty;
}
