namespace WELVORO.Api.Models;

/// <summary>Tells clients that a job history changed (a category, and the job when one is named), so they reload it.</summary>
public sealed class HistoryUpdatedWsMessage
{
    public string Type => "historyUpdated";
    public string? Category { get; init; }
    public string? ResourceId { get; init; }
}
