/*
 * Writes archive manifests to disk atomically, and keeps a write-once copy of each finalized
 * manifest under its generation name. WriteManifestAsync first passes any manifest already at the
 * main path through LoadManifestAsync and ComputeArchiveDigestAsync. It then serializes the
 * manifest, writes it, and records the payload's hash and size on the manifest object.
 * HashBytesAsync supplies the generation copy.
 */
using System.Text.Json;
using WELVORO.Data.Loading;

namespace WELVORO.Massive;

public static partial class MassiveQuoteArchive
{
    private static async Task<string> HashBytesAsync(string directory, string fileName, byte[] bytes, CancellationToken cancellationToken)
    {
        // The generation name must parse as a GUID in the resource-given format before it becomes
        // part of a path.
        if(!Guid.TryParseExact(fileName, Resources.Messages.gw(), out _)) throw new InvalidDataException(Resources.Messages.QY());
        string path = Path.Combine(directory, fileName + Resources.Messages.Kh());
        // An existing copy is never overwritten: identical content returns its path, and differing
        // content throws.
        if(File.Exists(path))
        {
            byte[] existing = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
            if(ComputeSha256Hex(existing) != ComputeSha256Hex(bytes)) throw new InvalidDataException(Resources.Messages.Qx());
            return path;
        }

        await AmmbAtomicFileWriter.WriteAsync(path, (Stream stream, CancellationToken token) => stream.WriteAsync(bytes, 0, bytes.Length, token), cancellationToken).ConfigureAwait(false);
        // Reading back and rehashing confirms that the atomic write stored exactly these bytes.
        byte[] written = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        if(ComputeSha256Hex(written) != ComputeSha256Hex(bytes)) throw new InvalidDataException(Resources.Messages.Qy());
        return path;
    }

    internal static async Task WriteManifestAsync(string directory, ArchiveManifest manifest, bool finalized, CancellationToken cancellationToken)
    {
        string path = Path.Combine(directory, Resources.Messages.KP());
        if(File.Exists(path))
        {
            byte[] existing = await ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
            ArchiveManifest current = JsonSerializer.Deserialize<ArchiveManifest>(existing, JsonOptions) ?? throw new InvalidDataException(Resources.Messages.QZ());
            // The results are discarded, so these calls only run the existing manifest through
            // loading and digest computation before it is replaced.
            ArchiveManifest loaded = await LoadManifestAsync(path, current.Symbol, current.StartUtc, true, cancellationToken).ConfigureAwait(false);
            await ComputeArchiveDigestAsync(directory, loaded, cancellationToken).ConfigureAwait(false);
        }

        manifest.Complete = finalized;
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions);
        // A finalized payload is stored under its generation name before the main manifest file is
        // replaced.
        if(finalized) await HashBytesAsync(directory, manifest.Generation, payload, cancellationToken).ConfigureAwait(false);
        await AmmbAtomicFileWriter.WriteAsync(Path.Combine(directory, finalized ? Resources.Messages.KP() : Resources.Messages.kW()), (Stream stream, CancellationToken token) => stream.WriteAsync(payload, 0, payload.Length, token), cancellationToken).ConfigureAwait(false);
        // These are set after serialization, so the written payload never carries its own hash and
        // length.
        manifest.ContentSha256 = ComputeSha256Hex(payload);
        manifest.ManifestBytes = payload.Length;
    }
}
