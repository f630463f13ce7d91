/*
 * Defines a content-based hash for quote groups and the records that describe an archived symbol
 * window and its verification result.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using WELVORO.Data;
using WELVORO.Massive.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.Massive;

public static partial class MassiveQuoteArchive
{
    private sealed partial class QuoteGroupComparer : IEqualityComparer<QuoteGroup>
    {
        /// <summary>
        /// Combines the value count with each code in sequence, so two groups with the same codes
        /// in a different order usually hash differently.
        /// </summary>
        public int GetHashCode(QuoteGroup value)
        {
            var hash = new HashCode();
            // Using -1 for a null list keeps null apart from an empty list, whose count is 0.
            hash.Add(value.Values == null ? -1 : value.Values.Count);
            if (value.Values != null)
            {
                foreach (var code in value.Values)
                    hash.Add(code);
            }
            return hash.ToHashCode();
        }
    }

    public sealed record Summary(
        string Symbol,
        DateTime StartUtc,
        DateTime EndUtc,
        bool Complete,
        long Records,
        long? FirstNs,
        long? LastNs,
        long StoredBytes,
        IReadOnlyList<SourceReceipt>? Sources = null)
    {
        public bool TransportComplete => Complete;
        /// <summary>
        /// Fixed at "unknown" for every summary, whatever the other fields hold.
        /// </summary>
        public string MarketContinuity => "unknown";
        public string StorageSchema { get; init; } = FullStorageSchema;
        /// <summary>
        /// Has no default, so it stays null unless set at initialisation.
        /// </summary>
        public string EligibilityPolicy { get; init; }
        public IReadOnlyList<string> OmittedSourceFields { get; init; } = Array.Empty<string>();
        /// <summary>
        /// Left out of JSON output, so it exists only in memory.
        /// </summary>
        [JsonIgnore]
        public bool HasFullDayReplayCoverage { get; init; }
    }

    public sealed partial record Verification(
        Summary Summary,
        string ManifestSha256,
        long EligibleRecords,
        IReadOnlyDictionary<string, long> Classifications,
        IReadOnlyList<MassiveQuoteTick> Samples,
        MassiveQuoteContinuityReport? Continuity = null);
}
