using System;
using System.Text.Json.Serialization;

namespace WELVORO.Api.Models;

/// <summary>
/// Status response for Massive (Polygon.io) download operations.
/// Includes Massive-specific fields.
/// </summary>
public sealed record MassiveDownloadListContract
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

    /// <summary>Total bytes consumed by cached data for this request</summary>
    public long TotalBytesUsed { get; init; }

    /// <summary>Error message if the request failed; otherwise null</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>Massive vendor ticker (may differ from platform symbol in casing or structure)</summary>
    [JsonPropertyName("massiveTicker")]
    public string? MassiveTicker { get; init; }
}
