/*
 * Immutable records serialized as JSON beside an archive: a fingerprint of the file's size,
 * timestamps and header hash, a provenance marker that embeds that fingerprint, and a transfer
 * manifest carrying full length and SHA-256.
 */
namespace WELVORO.Data.Loading;

public static partial class MassiveSecondArchiveProvenance
{
    private sealed record ArchiveFingerprint(long Length, long LastWriteTicks, long CreationTicks, string HeaderSha256);

    private sealed record ArchiveMarker(
        int Version,
        string Provider,
        string Instrument,
        string AssetClass,
        string Resolution,
        string ImportPolicy,
        ArchiveFingerprint Archive,
        DateTime RecordedAtUtc);

    private sealed record TransferManifest(
        int Version,
        string Instrument,
        string AssetClass,
        string ImportPolicy,
        long Length,
        string Sha256);
}
