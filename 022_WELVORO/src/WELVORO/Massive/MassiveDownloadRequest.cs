using WELVORO.Data.Loading;
using System;
using System.Collections.Generic;

namespace WELVORO.Massive;

/// <summary>
/// Encapsulates all parameters required to initiate a Massive API data download operation.
/// </summary>
public sealed class MassiveDownloadRequest
{
    /// <summary>
    /// Gets the collection of ticker symbols (e.g., "AAPL", "SPY") to download market data for.
    /// </summary>
    public required List<string> Symbols { get; init; }

    /// <summary>
    /// Gets the bar interval/resolution for the downloaded data.
    /// </summary>
    public required MassiveDownloadResolution Resolution { get; init; }

    /// <summary>
    /// Gets the start date for the historical data range to download.
    /// </summary>
    public required DateTime FromDate { get; init; }

    /// <summary>
    /// Gets the end date for the historical data range to download.
    /// </summary>
    public required DateTime ToDate { get; init; }

    /// <summary>
    /// Gets a value indicating whether a previous download may be resumed.
    /// </summary>
    public bool ResumeIfPossible { get; init; } = true;

    /// <summary>
    /// Gets a value indicating whether corporate action data should be refreshed.
    /// </summary>
    public bool RefreshCorporateActions { get; init; } = true;

    /// <summary>
    /// Gets the maximum number of symbols to download in parallel.
    /// </summary>
    public int MaxDegreeOfParallelism { get; init; } = 1;

    /// <summary>
    /// Gets the storage mode for quote data.
    /// </summary>
    public MassiveQuoteStorageMode QuoteStorageMode { get; init; }

    /// <summary>
    /// Gets the cold-history quote transport policy.
    /// </summary>
    public MassiveQuoteArchiveTransport QuoteArchiveTransport { get; init; }

    /// <summary>
    /// Gets the trade-data transport policy.
    /// </summary>
    public MassiveTradeArchiveTransport TradeArchiveTransport { get; init; }

    /// <summary>
    /// Gets a value indicating whether to use the compact archive format.
    /// </summary>
    public bool CompactArchive { get; init; }

    /// <summary>
    /// Optional external cohort trigger manifest path.
    /// </summary>
    public string? ArchiveCohortManifestPath { get; init; }

    /// <summary>
    /// Optional external capacity-plan JSON path.
    /// </summary>
    public string? ArchiveCapacityPlanPath { get; init; }
}
