/*
 * Defines two private helpers for the service. The first is a time-range slice record for one
 * security, which holds its bounds both as DateTime values and as Unix nanoseconds. The second is
 * a scope that releases a cross-process file lock and an optional in-process lock together.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Text.Json;
using WELVORO.Core.Configuration;
using WELVORO.Core.Concurrency;
using WELVORO.Data.Loading;
using WELVORO.Massive.Models;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    private sealed partial record ArchiveSlice
    {
        /// <summary>
        /// The nanosecond bounds are computed once here from From and To, and FromNs and ToNs
        /// return these stored values.
        /// </summary>
        public ArchiveSlice(DateTime From, DateTime To, string SecurityIdentity)
        {
            createdUtc = From;
            expiresUtc = To;
            label = SecurityIdentity;
            fromNanoseconds = MassiveQuoteArchive.ToUnixNanoseconds(From);
            byteCount = MassiveQuoteArchive.ToUnixNanoseconds(To);
        }

        public DateTime From { get => createdUtc; init => createdUtc = value; }
        public DateTime To { get => expiresUtc; init => expiresUtc = value; }
        public string SecurityIdentity { get => label; init => label = value; }
        /// <summary>
        /// HasRows is the only property with a public setter, so it can change after construction.
        /// </summary>
        public bool HasRows { get => complete; set => complete = value; }
        public long FromNs => fromNanoseconds;
        public long ToNs => byteCount;

        public void Deconstruct(out DateTime From, out DateTime To, out string SecurityIdentity)
        {
            From = this.From;
            To = this.To;
            SecurityIdentity = this.SecurityIdentity;
        }
    }

    private sealed class DisposableLockScope(IDisposable? local, CrossProcessFileLock cross) : IDisposable
    {
        private IDisposable? localLock = local;
        private CrossProcessFileLock? crossProcessLock = cross;

        /// <summary>
        /// Releases the cross-process lock before the local one. Interlocked.Exchange nulls each
        /// field as it reads it, so repeated or concurrent Dispose calls release each lock at most
        /// once.
        /// </summary>
        public void Dispose()
        {
            var crossProcessFileLock = Interlocked.Exchange(ref crossProcessLock, null);
            crossProcessFileLock?.Dispose();
            var @event = Interlocked.Exchange(ref localLock, null);
            @event?.Dispose();
        }
    }
}
