/*
 * Carries the inputs to a native license validation call, set once through init-only properties: a
 * timestamp, an override flag, build details and a signed proof.
 */
namespace WELVORO.Engine.Native
{
    using System;

    /// <summary>
    /// Managed interop mirror of ama_license_validation_request_t.
    /// </summary>
    public sealed class NativeLicenseValidationRequest
    {
        public DateTime ValidationTimeUtc { get; init; }
        public bool DeveloperOverride { get; init; }

        public string CurrentBuildChannel { get; init; } = string.Empty;

        public string CurrentProductVersion { get; init; } = string.Empty;

        public string NativeProofAlgorithm { get; init; } = string.Empty;

        public string NativeProofKeyId { get; init; } = string.Empty;

        /// <summary>
        /// Payload and signature are held as Base64 text; nothing here decodes or checks them.
        /// </summary>
        public string NativeProofPayloadBase64 { get; init; } = string.Empty;

        public string NativeProofSignatureBase64 { get; init; } = string.Empty;
    }
}
