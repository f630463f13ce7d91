/*
 * Declares archive partition records: rows tagged with a source ordinal, unavailable UTC trade
 * ranges with a reason, hashed certification files, and a current partition linking path, hash and
 * manifest.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace WELVORO.Data.Loading;

public static partial class CompactTradeArchive
{
    public sealed partial record Block;
    public sealed record Row(long SourceOrdinal, string[] Values);
    public sealed record UnavailableTradeRange(DateTime StartUtc, DateTime EndUtc, string Reason);
    public sealed record CertificationFile(string Path, string Sha256);
    public sealed partial record CurrentPartition(string Path, string Sha256, Manifest Manifest)
    {
        /// <summary>
        /// Defaults to an empty list rather than null when no certification files are set.
        /// </summary>
        public IReadOnlyList<CertificationFile> CertificationFiles { get; init; } = Array.Empty<CertificationFile>();
    }
}
