namespace WELVORO.Api.Models;

/// <summary>One column of a sent-alert query's ordering.</summary>
public sealed record SentAlertSortKey
{
    public string? Column { get; init; }
    public bool Descending { get; init; }
}
