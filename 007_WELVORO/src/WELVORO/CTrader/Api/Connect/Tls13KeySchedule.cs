/*
 * Builds the TLS 1.3 HkdfLabel structure and runs HKDF-Expand over it, giving the labelled
 * derivation used for traffic keys, IVs and secret updates.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace WELVORO.CTrader.Api.Connect {
    /// <summary>
    /// RFC 8446 HKDF expansion and key updates.
    /// </summary>
    public static class Tls13KeySchedule {
        public const int IvLength = 12;
        public const int TagLength = 16;

        public static byte[] ExpandLabel(HashAlgorithmName hash, ReadOnlySpan<byte> secret,
                                         string label, ReadOnlySpan<byte> context, int length) {
            // The fixed "tls13 " prefix becomes part of the label bytes, so "key" turns into 9
            // bytes.
            ReadOnlySpan<byte> labelPrefix = Encoding.ASCII.GetBytes("tls13 " + label);
            // Each field must fit its length prefix: one byte for the label, one byte for the
            // context, and two bytes for the output length.
            if (labelPrefix.Length > byte.MaxValue || length > ushort.MaxValue || context.Length > byte.MaxValue) {
                throw new ArgumentOutOfRangeException(nameof(label), "TLS HKDF label field out of range.");
            }
            // The layout is a 2-byte length, a 1-byte label length, the label, a 1-byte context
            // length and the context; "key" with an empty context gives 2+1+9+1+0 = 13 bytes.
            var hkdfLabel = new byte[2 + 1 + labelPrefix.Length + 1 + context.Length];
            BinaryPrimitives.WriteUInt16BigEndian(hkdfLabel, checked((ushort)length));
            hkdfLabel[2] = (byte)labelPrefix.Length;
            labelPrefix.CopyTo(hkdfLabel.AsSpan(3));
            hkdfLabel[3 + labelPrefix.Length] = (byte)context.Length;
            context.CopyTo(hkdfLabel.AsSpan(4 + labelPrefix.Length));
            var output = new byte[length];
            HKDF.Expand(hash, secret, output, hkdfLabel);
            return output;
        }

        /// <summary>
        /// Expanding "traffic upd" with an empty context to the hash length gives the next
        /// generation's secret, for example 48 bytes for the SHA-384 suite.
        /// </summary>
        public static byte[] NextTrafficSecret(ushort suite, ReadOnlySpan<byte> secret) =>
            ExpandLabel(Tls13CipherSuites.Hash(suite), secret, "traffic upd", default,
                        Tls13CipherSuites.HashLength(suite));
    }
}
