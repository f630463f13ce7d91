namespace WELVORO.Data.MarketDepth;

/// <summary>
/// Exposes deterministic metadata for one exact replay input set.
/// </summary>
public interface IPlannedMarketDepthReplaySource : IMarketDepthReplaySource
{
    /// <summary>Gets the number of immutable input files in the planned source set.</summary>
    int FileCount
    {
        // Counts files, not records.
        get;
    }

    /// <summary>Gets the total byte length of the immutable input files.</summary>
    long ByteCount
    {
        // A sum of file lengths, so long avoids overflow past int range.
        get;
    }

    /// <summary>Gets the first source timestamp, or null for an empty source set.</summary>
    DateTime? FirstTimestampUtc
    {
        // An empty set yields null here and in LastTimestampUtc; check both before arithmetic.
        get;
    }

    /// <summary>Gets the final source timestamp, or null for an empty source set.</summary>
    DateTime? LastTimestampUtc
    {
        get;
    }

    /// <summary>
    /// Computes a deterministic content digest independently of the current player cursor.
    /// </summary>
    string ComputeSha256();
}
