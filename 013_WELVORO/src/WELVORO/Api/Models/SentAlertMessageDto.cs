namespace WELVORO.Api.Models;

/// <summary>One message a sent alert was delivered as, on one channel.</summary>
public sealed record SentAlertMessageDto
{
    public string Channel { get; init; } = "";
    public string? MessageId { get; init; }
    public bool Success { get; init; }
    public string? Error { get; init; }
}

/// <summary>A reply button a sent alert offered: its exact reply code, its label and the account it acts on.</summary>
public sealed record SentAlertButtonDto
{
    public string ExactCode { get; init; } = "";
    public string Label { get; init; } = "";
    public string? TargetAccountKey { get; init; }
}
