namespace WELVORO.Api.Models;

/// <summary>A button press on a sent alert: its reply code and the accounts the terminal showed and confirmed.</summary>
public sealed record SentAlertPressRequest
{
    public string? Code { get; init; }
    public string? ExpectedUnconfirmedAccountKey { get; init; }
    public string? ExpectedUnconfirmedUserId { get; init; }
    public string? ConfirmedAccountKey { get; init; }
}

/// <summary>What a press came to: accepted or not, why, and the alert as it now stands.</summary>
public sealed record SentAlertPressResponse
{
    public string Id { get; init; } = "";
    public string Code { get; init; } = "";
    public bool Accepted { get; init; }
    public string? Message { get; init; }
    public string? TargetAccountKey { get; init; }
    public SentAlertDto? Alert { get; init; }
}

/// <summary>A sent alert's action run on another account than the one its buttons target.</summary>
public sealed record SentAlertCrossAccountExecuteRequest
{
    public string? Code { get; init; }
    public string? TargetAccountKey { get; init; }
}

/// <summary>A quote of a sent alert's action on another account.</summary>
public sealed record SentAlertCrossAccountQuoteRequest
{
    public string? Code { get; init; }
    public string? TargetAccountKey { get; init; }
}

/// <summary>The live sessions' algorithm alert sources, each with the last alert it sent.</summary>
public sealed record AlgorithmAlertSourcesResponse
{
    public List<AlgorithmAlertSourceDto> Sources { get; init; } = [];
}
