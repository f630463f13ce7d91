namespace WELVORO.Api.Models;

/// <summary>One symbol's row in a download's status: its state and, when it failed, why.</summary>
public sealed record DownloadSymbolResultDto(string Symbol, string Status, string? Error);
