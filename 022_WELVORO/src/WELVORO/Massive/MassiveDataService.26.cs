using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace WELVORO.Massive
{
    public sealed partial class MassiveDataService : IDisposable
    {
        internal sealed partial class LoadOptions : IEquatable<LoadOptions>
        {
            public bool Equals(LoadOptions? other)
            {
                // Byte arrays and interval lists compare by reference here, so two options holding
                // equal contents in separate arrays or lists are not equal. EqualityContract keeps
                // instances of different runtime types unequal.
                return ReferenceEquals(this, other)
                    || (other is not null
                        && EqualityContract == other.EqualityContract
                        && EqualityComparer<string>.Default.Equals(sha256, other.sha256)
                        && EqualityComparer<string>.Default.Equals(path, other.path)
                        && EqualityComparer<IReadOnlyList<MassiveProviderUnavailableInterval>>.Default.Equals(intervals, other.intervals)
                        && EqualityComparer<byte[]>.Default.Equals(bytes, other.bytes));
            }

            public LoadOptions Clone()
            {
                return new LoadOptions(this);
            }

            /// <summary>
            /// Copies references only, so a clone shares its byte array and interval list with the
            /// original and compares equal to it.
            /// </summary>
            private LoadOptions(LoadOptions original)
            {
                sha256 = original.sha256;
                path = original.path;
                intervals = original.intervals;
                bytes = original.bytes;
            }

            /// <summary>
            /// The byte payload is left out, so deconstruction yields only the hash, the path and
            /// the intervals.
            /// </summary>
            public void Deconstruct(out string hash, out string filePath, out IReadOnlyList<MassiveProviderUnavailableInterval> unavailableIntervals)
            {
                hash = Sha256;
                filePath = Path;
                unavailableIntervals = Intervals;
            }
        }

        internal sealed record ArchiveProof(string Symbol, long Records, string ObjectKey, string ProofSha256, byte[] ProofBytes);

        private sealed record ArchiveEntry(DateTime StartUtc, DateTime EndUtc, MassiveMarketArchiveReceipt Source);

        /// <summary>
        /// Record struct equality compares both strings, so a slot is shared only when credential
        /// fingerprint and endpoint both match.
        /// </summary>
        private readonly record struct CacheKey(string CredentialFingerprint, string Endpoint);

        private sealed class CacheValue
        {
            /// <summary>
            /// An initial and maximum count of one lets only one caller hold the slot at a time.
            /// </summary>
            private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);

            public SemaphoreSlim Gate => gate;

            public DateTime ValidUntilUtc { get; set; }

            public TimeSpan Delay { get; set; }

            /// <summary>
            /// ExceptionDispatchInfo can rethrow a stored failure with its original stack trace.
            /// </summary>
            public ExceptionDispatchInfo? Error { get; set; }
        }

        private sealed partial class ArchiveSlice : IEquatable<ArchiveSlice>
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
