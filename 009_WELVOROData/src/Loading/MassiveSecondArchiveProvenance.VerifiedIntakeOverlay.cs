/*
 * Moves provenance between machines and stages candidates. Export turns a locally trusted archive
 * into a manifest. Import re-hashes the whole archive against a received manifest and then writes
 * the local marker. Candidate preparation hashes a staged file into the pending manifest that the
 * trust check consults.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using WELVORO.Core.Models;

namespace WELVORO.Data.Loading;

public static partial class MassiveSecondArchiveProvenance
{
    public static byte[] ExportForTransfer(string path, Symbol symbol, long length, string sha256)
    {
        var local = Measure(path);
        // Measuring twice and comparing the records rejects an archive whose size, timestamps or
        // first 256 bytes changed between the two reads; the caller's sha256 is not recomputed
        // here.
        if (local.Length != length || Measure(path) != local || !IsTrusted(path, symbol))
            throw new InvalidDataException("El marcador no corresponde al archivo exportado.");
        return JsonSerializer.SerializeToUtf8Bytes(new TransferManifest(
            1, symbol.Ticker, symbol.AssetClass.ToString(), "rth", length, sha256.ToLowerInvariant()), SerializerOptions);
    }

    public static async Task ImportVerifiedTransferAsync(string path, Symbol symbol, byte[] payload, CancellationToken token)
    {
        TransferManifest? manifest = JsonSerializer.Deserialize<TransferManifest>(payload, SerializerOptions);
        if (manifest is null || manifest.Version != 1 || manifest.Instrument != symbol.Ticker
            || manifest.AssetClass != symbol.AssetClass.ToString() || manifest.ImportPolicy != "rth"
            || manifest.Sha256 is not { Length: 64 })
            throw new InvalidDataException("El marcador de transferencia no corresponde a Massive/REST/rth.");

        // The fingerprint is taken before hashing and taken again after it, so the marker written
        // below binds to the exact file state whose full hash matched.
        ArchiveFingerprint fingerprint = Measure(path);
        await using (var reader = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Delete,
            131072,
            FileOptions.Asynchronous | FileOptions.SequentialScan))
        {
            // The hex is lowercase and compared ordinally, so a manifest holding an uppercase hash
            // fails; a length mismatch short-circuits before any hashing.
            bool mismatch = reader.Length != manifest.Length
                || !string.Equals(
                    Convert.ToHexStringLower(await SHA256.HashDataAsync(reader, token).ConfigureAwait(false)),
                    manifest.Sha256,
                    StringComparison.Ordinal);
            if (mismatch || Measure(path) != fingerprint)
                throw new InvalidDataException("El marcador de transferencia no corresponde a este archivo exacto.");

            await WriteMarkerAsync(path, symbol, fingerprint, token).ConfigureAwait(false);
        }
    }

    public static async Task PrepareCandidateAsync(string path, string stagedPath, Symbol symbol, CancellationToken token)
    {
        await using (var reader = new FileStream(
            stagedPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Delete,
            131072,
            FileOptions.Asynchronous | FileOptions.SequentialScan))
        {
            // The manifest describes stagedPath's bytes but is stored at PendingPath(path), so
            // MatchesPendingManifest accepts path only once it holds those exact bytes.
            string sha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(reader, token).ConfigureAwait(false));
            var manifest = new TransferManifest(
                1, symbol.Ticker, symbol.AssetClass.ToString(), "rth", reader.Length, sha256);
            await AmmbAtomicFileWriter.WriteAsync(
                PendingPath(path),
                (stream, cancellation) => JsonSerializer.SerializeAsync(stream, manifest, SerializerOptions, cancellation),
                token).ConfigureAwait(false);
        }
    }
}
