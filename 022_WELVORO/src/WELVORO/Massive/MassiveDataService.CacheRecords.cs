/*
 * Declares the records the service uses for archive proofs, archive time ranges and slices, and a
 * cache keyed by credential fingerprint and endpoint, where each cache entry holds its own
 * one-slot lock, expiry time, delay and stored error.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace WELVORO.Massive
{
    public sealed partial class MassiveDataService : IDisposable
    {
        internal sealed record ArchiveProof(string Symbol, long Records, string ObjectKey, string ProofSha256, byte[] ProofBytes);

        private sealed record ArchiveEntry(DateTime StartUtc, DateTime EndUtc, MassiveMarketArchiveReceipt Source);

        /// <summary>
        /// As a record struct it compares by value, so equal fingerprint and endpoint pairs match
        /// the same entry.
        /// </summary>
        private readonly record struct CacheKey(string CredentialFingerprint, string Endpoint);

        private sealed class CacheValue
        {
            /// <summary>
            /// Initial and maximum count of one lets only one caller hold each entry's gate at a
            /// time.
            /// </summary>
            private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);

            public SemaphoreSlim Gate => gate;

            public DateTime ValidUntilUtc { get; set; }

            public TimeSpan Delay { get; set; }

            /// <summary>
            /// ExceptionDispatchInfo keeps the original stack trace when the captured error is
            /// rethrown.
            /// </summary>
            public ExceptionDispatchInfo? Error { get; set; }
        }

        private sealed partial record ArchiveSlice
        {
            private readonly DateTime createdUtc;
            private readonly DateTime expiresUtc;
            private readonly string label;
            private readonly long fromNanoseconds;
            private readonly long byteCount;
            private bool complete;
        }
    }
}
