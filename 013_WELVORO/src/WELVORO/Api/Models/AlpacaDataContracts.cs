using WELVORO.Alpaca;

namespace WELVORO.Api.Models;

/// <summary>Answer to a download start: the job id to poll and when it started.</summary>
public sealed class DownloadStartResponse
{
    public required string JobId { get; init; }
    public required string Status { get; init; }
    public DateTime StartedAt { get; init; }
}

/// <summary>Answer to a download cancel request.</summary>
public sealed record DownloadCancelContract(string JobId, string Status, string Message);

/// <summary>Alpaca crypto custody-fee activities, with where the fees come from and how they are booked.</summary>
public sealed record AlpacaCryptoFeesContract(IReadOnlyList<AlpacaCryptoFeeActivity> Activities, string FeeSource, string LedgerNote);

/// <summary>One symbol the Alpaca connection lists.</summary>
public sealed class AlpacaSymbolInfo
{
    public required string Symbol { get; init; }
}
