/*
 * Serializes work on an archive file by taking an in-process lock keyed by the file's full path,
 * then a cross-process file lock under the archive root, and returns both as one disposable scope.
 */
using System.Globalization;
using System.IO.Compression;
using System.IO.Hashing;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using WELVORO.Core.Concurrency;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    private async Task<IDisposable> AcquireKeyedLockAsync(
        string filePath,
        string owner,
        DateTime timestamp,
        CancellationToken cancellationToken)
    {
        // The full path makes relative and absolute spellings of one file share the same
        // in-process lock.
        IDisposable localLock = await ManifestLocks.AcquireAsync(Path.GetFullPath(filePath), cancellationToken)
            .ConfigureAwait(false);
        try
        {
            string lockPath = Path.Combine(archiveRoot, Resources.Messages.bQ());
            string lockOwner = Resources.Messages.Ko() + owner + Resources.Messages.BR() +
                               timestamp.ToString(Resources.Messages.fF(), CultureInfo.InvariantCulture);
            // The lock path does not depend on filePath, so all callers share one cross-process
            // lock.
            CrossProcessFileLock fileLock = await CrossProcessFileLock.AcquireUntilAvailableAsync(lockPath, lockOwner, cancellationToken)
                .ConfigureAwait(false);
            return new DisposableLockScope(localLock, fileLock);
        }
        catch
        {
            // If taking the file lock throws, the local lock is released before rethrowing so it
            // is not left held.
            localLock.Dispose();
            throw;
        }
    }
}
