using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;

namespace WELVORO.CTrader.Api.Connect {
    public sealed class Tls13ProtocolException : IOException {
        public Tls13ProtocolException(string message) : base(message) { }
        public Tls13ProtocolException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Owns one key's secret, IV and AEAD instance. Dispose zeroes the secret and IV.
    /// </summary>
    public sealed class Tls13TrafficKeys : IDisposable {
        byte[] secret;
        byte[] iv;
        IDisposable aead;
        bool disposed;

        public Tls13TrafficKeys(ushort cipherSuite, ReadOnlySpan<byte> trafficSecret) {
            if (!Tls13CipherSuites.IsSupported(cipherSuite)) {
                throw new NotSupportedException($"Unsupported TLS 1.3 cipher suite 0x{cipherSuite:x4}.");
            }
            // The secret must be the hash length, because each update derives the next secret from
            // it.
            if (trafficSecret.Length != Tls13CipherSuites.HashLength(cipherSuite)) {
                throw new ArgumentException("Unexpected TLS 1.3 traffic secret length.", nameof(trafficSecret));
            }
            CipherSuite = cipherSuite;
            // A private copy, so zeroing it on update or dispose leaves the caller's buffer alone.
            secret = trafficSecret.ToArray();
            (aead, iv) = Derive(cipherSuite, secret);
        }

        public ushort CipherSuite { get; }
        public ulong SequenceNumber { get; private set; }

        public void Update() {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Everything new is derived before anything old is cleared. If derivation throws, the
            // current keys stay usable.
            var next = Tls13KeySchedule.NextTrafficSecret(CipherSuite, secret);
            var derived = Derive(CipherSuite, next);
            aead.Dispose();
            CryptographicOperations.ZeroMemory(secret);
            CryptographicOperations.ZeroMemory(iv);
            secret = next;
            aead = derived.aead;
            iv = derived.iv;
            // Each new key restarts the record sequence at zero.
            SequenceNumber = 0;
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

        /// <summary>
        /// Returns the AEAD and the 12-byte IV. The raw key is zeroed in finally whether or not the
        /// cipher was built.
        /// </summary>
        static (IDisposable aead, byte[] iv) Derive(ushort suite, byte[] trafficSecret) {
            IDisposable cipher;
            var hash = Tls13CipherSuites.Hash(suite);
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
                CryptographicOperations.ZeroMemory(key);
            }
        }

        public void Dispose() {
            // Repeat calls do nothing.
            if (disposed) return;
            disposed = true;
            CryptographicOperations.ZeroMemory(secret);
            CryptographicOperations.ZeroMemory(iv);
            aead.Dispose();
        }
    }
}
