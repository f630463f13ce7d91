/*
 * Holds three machine identifier strings, each init-only and empty rather than null when unset.
 */
namespace WELVORO.Engine.Native
{
    /// <summary>
    /// Managed interop mirror of ama_machine_fingerprint_t.
    /// </summary>
    public sealed class NativeMachineFingerprint
    {
        public string MachineGuidHash { get; init; } = string.Empty;

        public string SmbiosUuidHash { get; init; } = string.Empty;

        public string SystemDriveHash { get; init; } = string.Empty;
    }
}
