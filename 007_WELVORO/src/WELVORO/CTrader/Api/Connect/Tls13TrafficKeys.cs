/*
 * Holds the TLS 1.3 record protection state for one direction: a traffic secret, the AEAD key and
 * IV derived from it, and a record sequence counter. The constructor and Update both go through
 * Derive, which expands the secret into an AesGcm or ChaCha20Poly1305 instance plus a 12-byte IV.
 * Seal and Open each take one nonce from NextNonce, so records must be handled strictly in order,
 * and every call advances the counter, even an Open that fails. Update swaps in the next secret
 * and restarts the counter, and Dispose zeroes the secret and IV.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;

namespace WELVORO.CTrader.Api.Connect {
    /// <summary>
    /// Because this derives from IOException, callers reading a stream can catch malformed or
    /// unauthenticated records together with their other I/O failures.
    /// </summary>
    public sealed class Tls13ProtocolException : IOException {
        public Tls13ProtocolException(string message) : base(message) { }
        public Tls13ProtocolException(string message, Exception innerException) : base(message, innerException) { }
    }

    public sealed class Tls13TrafficKeys : IDisposable {
        byte[] secret;
        byte[] iv;
        /// <summary>
        /// Holds either an AesGcm or a ChaCha20Poly1305 through their shared IDisposable base;
        /// Encrypt and Decrypt choose the call by runtime type.
        /// </summary>
        IDisposable aead;
        bool disposed;

        public Tls13TrafficKeys(ushort cipherSuite, ReadOnlySpan<byte> trafficSecret) {
            if (!Tls13CipherSuites.IsSupported(cipherSuite)) {
                throw new NotSupportedException($"Unsupported TLS 1.3 cipher suite 0x{cipherSuite:x4}.");
            }
            // The secret must be as long as the suite's hash output, for example 32 bytes for the
            // SHA-256 suites.
            if (trafficSecret.Length != Tls13CipherSuites.HashLength(cipherSuite)) {
                throw new ArgumentException("Unexpected TLS 1.3 traffic secret length.", nameof(trafficSecret));
            }
            CipherSuite = cipherSuite;
            // The secret is copied, so the caller's buffer can be reused; this copy is the one
            // that gets zeroed later.
            secret = trafficSecret.ToArray();
            (aead, iv) = Derive(cipherSuite, secret);
        }

        public ushort CipherSuite { get; }
        public ulong SequenceNumber { get; private set; }

        public void Update() {
            ObjectDisposedException.ThrowIf(disposed, this);
            // The new secret, cipher and IV are all built before the old ones are released, so a
            // failure during derivation leaves the current keys in place.
            var next = Tls13KeySchedule.NextTrafficSecret(CipherSuite, secret);
            var derived = Derive(CipherSuite, next);
            aead.Dispose();
            CryptographicOperations.ZeroMemory(secret);
            CryptographicOperations.ZeroMemory(iv);
            secret = next;
            aead = derived.aead;
            iv = derived.iv;
            // Each key generation starts its nonce sequence again at zero.
            SequenceNumber = 0;
        }

        /// <summary>
        /// Protects one record (RFC 8446 §5.2): the content and its inner type are encrypted under
        /// the per-record nonce, with the 5-byte application-data header as associated data.
        /// Returns the whole record, header first, and advances the sequence number.
        /// </summary>
        public byte[] Seal(byte contentType, ReadOnlySpan<byte> content) {
            ObjectDisposedException.ThrowIf(disposed, this);
            // The inner plaintext is the content followed by its one-byte real type, with no
            // padding added.
            var inner = new byte[content.Length + 1];
            content.CopyTo(inner);
            inner[^1] = contentType;
            var record = new byte[5 + inner.Length + Tls13KeySchedule.TagLength];
            // The outer header holds type 23 (application data) and legacy version 3,3.
            record[0] = 23;
            record[1] = 3;
            record[2] = 3;
            // The length covers ciphertext plus tag, so 100 content bytes give 101 + 16 = 117. The
            // checked cast throws if the content exceeds 65518 bytes.
            BinaryPrimitives.WriteUInt16BigEndian(record.AsSpan(3), checked((ushort)(inner.Length + Tls13KeySchedule.TagLength)));
            // The header is filled in before encryption because it is the associated data that the
            // tag authenticates.
            Encrypt(NextNonce(), inner, record.AsSpan(5, inner.Length), record.AsSpan(5 + inner.Length), record.AsSpan(0, 5));
            // The plaintext copy is cleared once it has been encrypted.
            CryptographicOperations.ZeroMemory(inner);
            return record;
        }

        /// <summary>
        /// Removes the protection of one record body read after <paramref name="header"/>. The
        /// padding zeros are dropped and the last non-zero byte is the inner content type.
        /// </summary>
        public (byte InnerType, byte[] Content) Open(ReadOnlySpan<byte> header, ReadOnlySpan<byte> record) {
            ObjectDisposedException.ThrowIf(disposed, this);
            // The record needs the 16-byte tag plus at least one byte, since the inner plaintext
            // must hold the content type.
            if (record.Length < Tls13KeySchedule.TagLength + 1) {
                throw new Tls13ProtocolException("TLS 1.3 record is too short to hold its authentication tag.");
            }
            var inner = new byte[record.Length - Tls13KeySchedule.TagLength];
            try {
                // The last 16 bytes are the tag, and header must be the exact 5 bytes that were
                // read, since it is authenticated as associated data.
                Decrypt(NextNonce(), record[..inner.Length], record[inner.Length..], inner, header);
            }
            catch (CryptographicException ex) {
                // An authentication failure is rewrapped so that callers see it as a protocol
                // error.
                throw new Tls13ProtocolException("TLS 1.3 record failed authentication.", ex);
            }
            int end = inner.Length - 1;
            // The scan moves back from the end past the zero padding; inner bytes [data…, 22, 0,
            // 0] stop at the 22, giving type 22 and the bytes before it as content.
            while (end >= 0 && inner[end] == 0) {
                end--;
            }
            if (end < 0) {
                throw new Tls13ProtocolException("TLS 1.3 record carries no content type.");
            }
            return (inner[end], inner[..end]);
        }

        /// <summary>
        /// The IV XORed with the 64-bit sequence number, right-aligned (RFC 8446 §5.3).
        /// </summary>
        byte[] NextNonce() {
            // The IV is cloned so the stored base stays unchanged from one record to the next.
            var nonce = (byte[])iv.Clone();
            Span<byte> sequence = stackalloc byte[8];
            BinaryPrimitives.WriteUInt64BigEndian(sequence, SequenceNumber);
            // The sequence is XORed into the last 8 of the 12 bytes, so sequence 1 flips only the
            // lowest bit of the final byte.
            for (int i = 0; i < 8; i++) {
                nonce[nonce.Length - 8 + i] ^= sequence[i];
            }
            // The counter is incremented after use, so the first record uses sequence 0.
            SequenceNumber++;
            return nonce;
        }

        void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext,
                     Span<byte> tag, ReadOnlySpan<byte> associatedData) {
            if (aead is AesGcm aes) {
                aes.Encrypt(nonce, plaintext, ciphertext, tag, associatedData);
            } else if (aead is ChaCha20Poly1305 chacha) {
                chacha.Encrypt(nonce, plaintext, ciphertext, tag, associatedData);
            } else {
                throw new InvalidOperationException();
            }
        }

        void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag,
                     Span<byte> plaintext, ReadOnlySpan<byte> associatedData) {
            if (aead is AesGcm aes) {
                aes.Decrypt(nonce, ciphertext, tag, plaintext, associatedData);
            } else if (aead is ChaCha20Poly1305 chacha) {
                chacha.Decrypt(nonce, ciphertext, tag, plaintext, associatedData);
            } else {
                throw new InvalidOperationException();
            }
        }

        static (IDisposable aead, byte[] iv) Derive(ushort suite, byte[] trafficSecret) {
            IDisposable cipher;
            var hash = Tls13CipherSuites.Hash(suite);
            // The key is 16 or 32 bytes depending on the suite, while the IV length is fixed at
            // 12.
            var key = Tls13KeySchedule.ExpandLabel(hash, trafficSecret, "key", default, Tls13CipherSuites.KeyLength(suite));
            var nonceBase = Tls13KeySchedule.ExpandLabel(hash, trafficSecret, "iv", default, Tls13KeySchedule.IvLength);
            try {
                if (suite == Tls13CipherSuites.ChaCha20Poly1305Sha256)
                    cipher = new ChaCha20Poly1305(key);
                else
                    cipher = new AesGcm(key, Tls13KeySchedule.TagLength);
                return (cipher, nonceBase);
            }
            finally {
                // The raw key bytes are cleared whether or not the cipher constructor throws.
                CryptographicOperations.ZeroMemory(key);
            }
        }

        public void Dispose() {
            // Repeated calls return early, so the buffers are zeroed and the cipher is disposed
            // only once.
            if (disposed) return;
            disposed = true;
            CryptographicOperations.ZeroMemory(secret);
            CryptographicOperations.ZeroMemory(iv);
            aead.Dispose();
        }
    }
}
