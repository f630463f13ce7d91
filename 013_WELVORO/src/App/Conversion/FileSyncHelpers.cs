/*
 * Reads a marker file in a folder while holding a cross-process lock on that folder, and returns
 * the file's last write time only if its contents match the expected bytes in qtg. A missing
 * folder or file yields null, and an unreadable or mismatched file throws InvalidDataException.
 * The lock is released in every case.
 */
using WELVORO.Core.Concurrency;

namespace App.Conversion
{
    internal static partial class FileSyncHelpers
    {
        private static async Task<DateTime?> GetVerifiedLastWriteTimeUtcAsync(
            string folderPath,
            string fileName,
            CancellationToken token)
        {
            // Stays null when the method returns before acquiring the lock, so the
            // null-conditional Dispose in the finally block skips it.
            CrossProcessFileLock fileLock = null;
            try
            {
                if (!Directory.Exists(folderPath)) return null;
                fileLock = await CrossProcessFileLock.AcquireAsync(folderPath, Localization.Messages.deo(), token).ConfigureAwait(false);
                var filePath = Path.Combine(folderPath, Localization.Messages.deq());
                if (!File.Exists(filePath)) return null;
                // The contents are checked before the timestamp is read, so a mismatched file
                // throws instead of returning a time; fileName only labels the error message.
                await ReadVerifiedBytesAsync(filePath, fileName, token).ConfigureAwait(false);
                return File.GetLastWriteTimeUtc(filePath);
            }
            finally { fileLock?.Dispose(); }
        }

        private static async Task ReadVerifiedBytesAsync(
            string filePath,
            string fileName,
            CancellationToken token)
        {
            byte[] bytes;
            try
            {
                bytes = await File.ReadAllBytesAsync(filePath, token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new InvalidDataException(Localization.Messages.LP() + fileName + Localization.Messages.deR(), ex);
            }
            if (!bytes.AsSpan().SequenceEqual(qtg))
                throw new InvalidDataException(Localization.Messages.LP() + fileName + Localization.Messages.der());
        }
    }
}
