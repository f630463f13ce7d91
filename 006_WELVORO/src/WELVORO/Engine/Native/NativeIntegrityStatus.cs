/*
 * Holds three integrity flags, each false unless set at construction.
 */
namespace WELVORO.Engine.Native {
    public sealed class NativeIntegrityStatus {
        public bool HostSignatureValid { get; init; }
        public bool DllSignatureValid { get; init; }
        public bool BuildManifestValid { get; init; }
    }
}
