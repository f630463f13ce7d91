namespace WELVORO.Api.Models;

/// <summary>The content a backtest read from a source, by the source's label and the SHA-256 of what it held.</summary>
public sealed record BacktestContentFingerprint
{
    public string SourceLabel { get; init; } = string.Empty;
    public string Sha256 { get; init; } = string.Empty;
}
