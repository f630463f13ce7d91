using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WELVORO.Api.Models;

/// <summary>
/// Status response for cTrader download operations.
/// Includes the symbolId field for vendor-specific operations.
/// </summary>
public sealed record CTraderDownloadStatusContract
{
    /// <summary>Platform symbol name</summary>
    public required string SymbolName { get; init; }

    /// <summary>Original vendor identifier used to request the download</summary>
    public required string VendorIdentifier { get; init; }

    /// <summary>When this download record was created</summary>
    public required DateTime RequestedAtUtc { get; init; }

    /// <summary>When the last data item was received (null if none yet)</summary>
    public DateTime? LastDataReceivedUtc { get; init; }

    /// <summary>Number of quote bars downloaded so far</summary>
    public int QuoteDownloadCount { get; init; }

    /// <summary>Number of trade bars downloaded so far</summary>
    public int TradeDownloadCount { get; init; }

    /// <summary>Current status of the download request</summary>
    public string? Status { get; init; }

    /// <summary>cTrader symbol ID (unique per broker; may differ from vendor identifier)</summary>
    [JsonPropertyName("symbolId")]
    public long SymbolId { get; init; }

    /// <summary>Error message if the request failed; otherwise null</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>Additional key/value details for the request</summary>
    public Dictionary<string, string>? Metadata { get; init; }

    /// <summary>Per-symbol results of the download</summary>
    public List<DownloadSymbolResultDto>? SymbolResults { get; init; }
}
