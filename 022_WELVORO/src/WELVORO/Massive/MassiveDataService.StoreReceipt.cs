using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Data.Loading;

namespace WELVORO.Massive;

/// <summary>
/// Service for downloading historical market data from Massive (formerly Polygon.io) API.
/// </summary>
public sealed partial class MassiveDataService : IDisposable
{
    private static async Task StoreReceiptAsync(string path, MassiveFilteredSourceReceipt receipt, CancellationToken cancellationToken)
    {
        var serializer = new ReceiptSerializer();
        serializer.Receipt = receipt;

        // Keep the previous receipt, filed under its content hash, before it is replaced.
        if (File.Exists(path))
        {
            var previousBytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
            // The history name uses the SHA-256 hex of the previous bytes, so identical previous
            // receipts share the same hash in their name.
            var historyPath = Path.Combine(
                Path.GetDirectoryName(path)!,
                Resources.Messages.Nf(),
                Path.GetFileNameWithoutExtension(path),
                MassiveQuoteArchive.ComputeSha256Hex(previousBytes) + Resources.Messages.Br());
            // If writing the history copy throws, the method stops here and the stored receipt is
            // not replaced.
            await WriteBytesAsync(historyPath, previousBytes, cancellationToken).ConfigureAwait(false);
        }

        await AmmbAtomicFileWriter.WriteAsync(path, serializer.SerializeReceiptAsync, cancellationToken).ConfigureAwait(false);
    }
}
