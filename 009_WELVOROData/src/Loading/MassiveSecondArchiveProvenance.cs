/*
 * Decides whether a local one-second archive may be treated as a verified Massive REST import.
 * Trust comes first from a marker file whose stored fingerprint must equal a fresh measurement of
 * the archive. Otherwise it comes from coverage provenance with a matching REST second identity,
 * or from a pending manifest whose length and full SHA-256 match the archive. Markers and
 * manifests are camelCase JSON files named by suffix beside the archive and written through the
 * atomic writer.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using WELVORO.Core.Models;
namespace WELVORO.Data.Loading;
public static partial class MassiveSecondArchiveProvenance
{
    public const string UnverifiedReason = "The local second archive has no verified Massive REST import.";

    /// <summary>
    /// Bases with this older import prefix still count as REST second identities but not as
    /// verified coverage.
    /// </summary>
    private const string ImportCoverageBasisPrefix = "sip:raw:intraday-import-v2:";

    private const string RestSecondSourceName = "massive-rest-second-v2";

    public const string VerifiedCoverageBasisPrefix = "sip:raw:intraday-second-bounded-v3:";

    /// <summary>
    /// Property names on disk follow this policy (for example headerSha256), so changing it stops
    /// existing markers and manifests from binding and matching.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static string MarkerPath(string archivePath)
    {
        return archivePath + ".massive-rest-provenance.v1";
    }

    public static string PendingPath(string archivePath)
    {
        return archivePath + ".massive-rest-provenance.v2-pending";
    }

    public static bool IsTrusted(string path, Symbol symbol, CancellationToken token = default)
    {
        // The marker check costs one fingerprint measurement; the fallback may hash the whole
        // archive.
        if (HasCurrentMarker(path, symbol)) return true;

        return HasAdoptableGeneration(path, symbol, token);
    }

    public static bool HasAdoptableGeneration(string path, Symbol symbol, CancellationToken token)
    {
        if (MarketDataCoverage.ReadArchiveBoundProvenance(path)
            .Any(identity => identity.Instrument == symbol.Ticker && IsRestSecondIdentity(identity)))
            return true;
        return MatchesPendingManifest(path, symbol, token);
    }

    public static bool IsRestSecondIdentity(MarketDataCoverageIdentity identity)
    {
        // Either basis prefix is accepted here, while IsVerifiedCoverageIdentity accepts only the
        // v3 prefix.
        return IsAgnosticSecondIdentity(identity)
            && (identity.DataBasis.StartsWith(ImportCoverageBasisPrefix, StringComparison.Ordinal)
                || identity.DataBasis.StartsWith(VerifiedCoverageBasisPrefix, StringComparison.Ordinal));
    }

    public static bool IsVerifiedCoverageIdentity(MarketDataCoverageIdentity identity)
    {
        return IsAgnosticSecondIdentity(identity)
            && identity.DataBasis.StartsWith(VerifiedCoverageBasisPrefix, StringComparison.Ordinal);
    }

    private static bool IsAgnosticSecondIdentity(MarketDataCoverageIdentity identity)
    {
        return identity.Provider == "sip:raw:intraday_local_file"
            && identity.DataKind == "regular_rth"
            && identity.Resolution == "1s"
            && identity.SessionPolicy == "rth";
    }

    public static Task RecordCurrentMarkerAsync(
        string path,
        Symbol symbol,
        CancellationToken token)
    {
        // Measures the archive as it is now, so any later change to its size, timestamps or header
        // invalidates the marker.
        return WriteMarkerAsync(path, symbol, Measure(path), token);
    }

    private static Task WriteMarkerAsync(
        string path,
        Symbol symbol,
        ArchiveFingerprint measurement,
        CancellationToken token)
    {
        var marker = new ArchiveMarker(
            Version: 1,
            Provider: "massive-rest",
            Instrument: symbol.Ticker,
            AssetClass: symbol.AssetClass.ToString(),
            Resolution: "1s",
            ImportPolicy: "rth",
            Archive: measurement,
            RecordedAtUtc: DateTime.UtcNow);
        return AmmbAtomicFileWriter.WriteAsync(
            MarkerPath(path),
            (stream, cancellation) => JsonSerializer.SerializeAsync(stream, marker, SerializerOptions, cancellation),
            token);
    }

    public static bool HasCurrentMarker(string path, Symbol symbol)
    {
        ArchiveMarker? marker = ReadJsonFile<ArchiveMarker>(MarkerPath(path));
        // Measure runs last, only after every stored field matches, and throws if the archive
        // itself is missing; RecordedAtUtc is not compared.
        return marker is not null
            && marker.Version == 1
            && marker.Provider == "massive-rest"
            && marker.Instrument == symbol.Ticker
            && marker.AssetClass == symbol.AssetClass.ToString()
            && marker.Resolution == "1s"
            && marker.ImportPolicy == "rth"
            && marker.Archive == Measure(path);
    }

    private static bool MatchesPendingManifest(string path, Symbol symbol, CancellationToken token)
    {
        TransferManifest? manifest = ReadJsonFile<TransferManifest>(PendingPath(path));
        if (manifest is null
            || manifest.Version != 1
            || manifest.Instrument != symbol.Ticker
            || manifest.AssetClass != symbol.AssetClass.ToString()
            || manifest.ImportPolicy != "rth"
            || manifest.Sha256 is not { Length: 64 })
            return false;

        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 131072, FileOptions.SequentialScan);
        // A length mismatch returns false before any byte is hashed.
        if (stream.Length != manifest.Length) return false;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = ArrayPool<byte>.Shared.Rent(131072);
        try
        {
            int read;
            while ((read = stream.Read(buffer.AsSpan())) != 0)
            {
                // Cancellation is checked once per chunk, and a chunk can be as large as the
                // rented buffer, which may exceed 131072 bytes.
                token.ThrowIfCancellationRequested();
                hash.AppendData(buffer, 0, read);
            }
            return string.Equals(Convert.ToHexStringLower(hash.GetHashAndReset()), manifest.Sha256, StringComparison.Ordinal);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Fingerprints the archive without reading all of it: length, UTC write and creation ticks,
    /// and the SHA-256 of at most the first 256 bytes. For example, a 100-byte file hashes all 100
    /// bytes, while a 10 MB file hashes only its first 256. Record equality compares all four
    /// values, so a change in any of them breaks a stored marker.
    /// </summary>
    private static ArchiveFingerprint Measure(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        var info = new FileInfo(path);
        Span<byte> prefix = stackalloc byte[(int)Math.Min(256L, stream.Length)];
        stream.ReadExactly(prefix);
        return new ArchiveFingerprint(
            stream.Length,
            info.LastWriteTimeUtc.Ticks,
            info.CreationTimeUtc.Ticks,
            Convert.ToHexStringLower(SHA256.HashData(prefix)));
    }

    /// <summary>
    /// Returns null when the file or its directory is missing or the JSON is malformed; other I/O
    /// failures still propagate.
    /// </summary>
    private static T? ReadJsonFile<T>(string filePath) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllBytes(filePath), SerializerOptions);
        }
        catch (Exception failure) when (failure is JsonException or FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
    }
}
