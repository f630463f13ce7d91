/*
 * Writes a batch of quotes into one per-symbol file while holding both an in-process lock and a
 * cross-process lock on that file. The quotes are put in timestamp order and checked first. Then
 * either a new file is written or a span of records in the existing file is replaced.
 */
using System.Security.Cryptography;
using System.Text;
using WELVORO.Core.Concurrency;
using WELVORO.Core.Models;

namespace Orders;

internal sealed partial class AlpacaQuoteArchive
{
    private async ValueTask<IDisposable> OpenSourceAsync(string path, CancellationToken cancellationToken = default)
    {
        // The full path is the key for both locks, so relative and absolute spellings of the same
        // file share one lock.
        string lockPath = Path.GetFullPath(path);
        IDisposable handle = await keyedLock.AcquireAsync(lockPath, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        try
        {
            string pathHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(lockPath)));
            // The lock name joins a prefix with the hex SHA-256 of the full path, giving a
            // fixed-length name for any path.
            CrossProcessFileLock fileLock = await CrossProcessFileLock.AcquireAsync(Path.Combine(dataFolder, Resources.Messages.ML()), Resources.Messages.nZ() + pathHash, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            return new CompositeLock(handle, fileLock);
        }
        catch
        {
            // If the cross-process lock fails or is cancelled, the keyed lock is released here,
            // since no CompositeLock exists yet to release it.
            handle.Dispose();
            throw;
        }
    }

    public async Task WriteQuotesAsync(string symbol, AssetClass assetClass, IReadOnlyList<Quote2> quotes, CancellationToken cancellationToken)
    {
        string directory = customTickDirectory ?? Path.Combine(dataFolder, GetAssetClassLabel(assetClass), Resources.Messages.BI(), Resources.Messages.eg());
        Directory.CreateDirectory(directory);
        string targetPath = Path.Combine(directory, symbol.ToLowerInvariant() + Resources.Messages.eo());
        using (await OpenSourceAsync(targetPath, cancellationToken).ConfigureAwait(continueOnCapturedContext: false))
        {
            IReadOnlyList<Quote2> ordered;
            // Input that is already ordered is used as given, so exact duplicates are removed only
            // on the sorting path.
            if (IsNonDecreasing(quotes))
            {
                ordered = quotes;
            }
            else
            {
                // The index tiebreak keeps equal timestamps in input order. DistinctBy then keeps
                // the first of any quotes whose five fields all match.
                ordered = quotes.Select((Quote2 quote, int index) => (Item: quote, Index: index))
                    .OrderBy(pair => pair.Item.TimestampUtc)
                    .ThenBy(pair => pair.Index)
                    .Select(pair => pair.Item)
                    .DistinctBy(quote => new { quote.TimestampUtc, quote.BidPrice, quote.AskPrice, quote.BidSize, quote.AskSize })
                    .ToList();
            }
            if (ordered.Count == 0)
            {
                // Empty input returns after the directory is created and the lock is taken,
                // without touching the file.
                return;
            }
            foreach (Quote2 quote in ordered)
            {
                ValidateQuote(quote);
            }
            long firstKey = ConvertToScaledInt(ordered[0].TimestampUtc);
            long lastKey = ConvertToScaledInt(ordered[ordered.Count - 1].TimestampUtc);
            if (!File.Exists(targetPath))
            {
                await WriteQuotesFileAsync(targetPath, ordered, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                return;
            }
            (long, long)? range = TryReadValidRecordRegion(targetPath, out string reason);
            if (!range.HasValue)
            {
                throw new InvalidDataException(Resources.Messages.nz() + targetPath + Resources.Messages.OA() + reason + Resources.Messages.dy());
            }
            (long, long) header = range.GetValueOrDefault();
            long startIndex = FindRecordIndex(targetPath, header.Item2, header.Item1, firstKey);
            long endIndex = FindRecordIndex(targetPath, header.Item2, header.Item1, checked(lastKey + 1));
            // Existing records before startIndex and from endIndex onward are kept, and the ones
            // between are replaced by the new quotes. For example, 10 existing records with
            // startIndex 3, endIndex 6 and 4 new quotes give 3+4+10-6=11.
            long totalCount = checked(startIndex + ordered.Count + header.Item1 - endIndex);
            // The record count must fit in a uint.
            if (totalCount > uint.MaxValue)
            {
                throw new InvalidOperationException(Resources.Messages.Oa());
            }
            await WriteQuoteRangeAsync(targetPath, header.Item2, startIndex, checked((uint)totalCount), ordered, cancellationToken, endIndex).ConfigureAwait(continueOnCapturedContext: false);
        }
    }
}
