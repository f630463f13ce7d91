/*
 * Stores content-addressed cache and proof files and reports the data windows available for a
 * symbol. ResolveArchiveFiles serializes a cache key to JSON, hashes it, and builds a path from
 * category, timestamp and hash. It then writes the payload through WriteBytesAsync, which accepts
 * an existing file only if its content hash matches. PersistQuoteCacheAsync names a proof file
 * after its ProofSha256 and checks any existing file against that hash. GetAvailableWindowsAsync
 * normalizes the symbol, then merges its security windows as UTC ranges.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Data.Loading;
using LiveBrokerResolver = WELVORO.Core.LiveBroker.TradingVenueSymbolResolver;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    private static async Task WriteBytesAsync(string filePath, byte[] payload, CancellationToken cancellationToken)
    {
        var writer = new ByteArrayWriter { Bytes = payload };
        // An existing file is compared with the new payload by SHA-256. A mismatch throws; a match
        // leaves the file untouched, because the check below then finds it present.
        if (File.Exists(filePath))
        {
            byte[] existing = await File.ReadAllBytesAsync(filePath, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            if (MassiveQuoteArchive.ComputeSha256Hex(existing) != MassiveQuoteArchive.ComputeSha256Hex(writer.Bytes))
            {
                throw new InvalidDataException(Resources.Messages.mv());
            }
        }

        // Writing happens only when no file exists, so a file already on disk is never replaced.
        if (!File.Exists(filePath))
        {
            await AmmbAtomicFileWriter.WriteAsync(filePath, writer.WriteTo, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
    }

    /// <summary>
    /// Returns the archive path relative to the archive root, together with the SHA-256 of the
    /// serialized key. Because the hash is part of the file name, repeating a call with the same
    /// key fields resolves to the same path and only re-verifies its bytes.
    /// </summary>
    private async Task<(string, string)> ResolveArchiveFiles(string rootDirectory, string symbol, string category, DateTime timestamp, LoadOptions descriptor, IReadOnlyList<object> attributes, CancellationToken cancellationToken)
    {
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(
            new Archive.LedgerCacheKey<int, string, string, string, string, DateTime, string, bool, IReadOnlyList<object>>(
                1, Resources.Messages.bj(), Resources.Messages.mW(), symbol, category, timestamp, descriptor.Sha256, false, attributes),
            jsonOptions);
        string hash = MassiveQuoteArchive.ComputeSha256Hex(payload);
        string archivePath = ResolveSafePath(Path.Combine(
            rootDirectory,
            Resources.Messages.mw(),
            category,
            timestamp.ToString(Resources.Messages.W(), CultureInfo.InvariantCulture) + Resources.Messages.BR() + hash + Resources.Messages.Br()));
        await WriteBytesAsync(archivePath, payload, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        return (ToRelativeArchivePath(archivePath), hash);
    }

    private static async Task PersistQuoteCacheAsync(string directory, ArchiveProof proof, CancellationToken cancellationToken)
    {
        var writer = new ProofWriter { Proof = proof };
        string proofPath = Path.Combine(directory, Resources.Messages.mX() + writer.Proof.ProofSha256 + Resources.Messages.mx());
        if (File.Exists(proofPath))
        {
            byte[] existing = await File.ReadAllBytesAsync(proofPath, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            // The file name carries the expected hash, so the stored bytes must hash to
            // ProofSha256. A mismatch throws; otherwise the existing proof is kept as is.
            if (MassiveQuoteArchive.ComputeSha256Hex(existing) != writer.Proof.ProofSha256)
            {
                throw new InvalidDataException(Resources.Messages.mY());
            }

            return;
        }

        await AmmbAtomicFileWriter.WriteAsync(proofPath, writer.WriteProofAsync, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }

    public async Task<IReadOnlyList<(DateTime, DateTime)>> GetAvailableWindowsAsync(string symbol, CancellationToken cancellationToken)
    {
        // The symbol is normalized and upper-cased before lookup, so different spellings of the
        // same symbol read the same windows.
        IReadOnlyList<MassiveArchiveSecurityWindow> windows = await GetSecurityWindowsAsync(
            LiveBrokerResolver.NormalizeMassiveSymbol(symbol, Resources.Messages.DJ()).ToUpperInvariant(),
            cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        // Each window becomes a UTC start/end pair. These pairs are merged with an empty second
        // list.
        return MergeTimeWindows(windows.Select(DelegateCache.Instance.ToUtcRange), Array.Empty<(DateTime, DateTime)>());
    }
}
