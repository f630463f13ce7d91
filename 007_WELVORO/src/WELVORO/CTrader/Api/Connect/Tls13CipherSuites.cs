/*
 * Maps the three TLS 1.3 cipher suite codes to whether the runtime can run their AEAD cipher, to
 * their HKDF hash, and to their hash and key lengths.
 */
using System;
using System.Security.Cryptography;

namespace WELVORO.CTrader.Api.Connect {
    /// <summary>
    /// TLS 1.3 cipher suites with their hash and key sizes.
    /// </summary>
    public static class Tls13CipherSuites {
        public const ushort Aes128GcmSha256 = 0x1301;
        public const ushort Aes256GcmSha384 = 0x1302;
        public const ushort ChaCha20Poly1305Sha256 = 0x1303;

        /// <summary>
        /// Any unknown code gives false, and a known code still depends on whether the platform
        /// provides that AEAD.
        /// </summary>
        public static bool IsSupported(ushort suite) => suite switch {
            Aes128GcmSha256 => AesGcm.IsSupported,
            Aes256GcmSha384 => AesGcm.IsSupported,
            ChaCha20Poly1305Sha256 => ChaCha20Poly1305.IsSupported,
            _ => false
        };

        public static HashAlgorithmName Hash(ushort suite) => suite switch {
            Aes128GcmSha256 or ChaCha20Poly1305Sha256 => HashAlgorithmName.SHA256,
            Aes256GcmSha384 => HashAlgorithmName.SHA384,
            _ => throw new NotSupportedException($"Unsupported TLS 1.3 cipher suite 0x{suite:x4}.")
        };

        /// <summary>
        /// This goes through Hash, so an unknown suite throws here; SHA-384 gives 48 bytes and
        /// SHA-256 gives 32.
        /// </summary>
        public static int HashLength(ushort suite) => Hash(suite) == HashAlgorithmName.SHA384 ? 48 : 32;
        /// <summary>
        /// Only the AES-128 suite gets a 16-byte key; every other value gets 32, including unknown
        /// codes, so callers check the suite first.
        /// </summary>
        public static int KeyLength(ushort suite) => suite == Aes128GcmSha256 ? 16 : 32;
    }
}
