namespace WELVORO.Api.Models;

/// <summary>Whether Alpaca accepted the credentials, and the account they opened or why not.</summary>
public sealed class AlpacaAccountCheckResponse
{
    public bool Connected { get; init; }
    public bool IsPaper { get; init; }
    public long? AccountId { get; init; }
    public string? Error { get; init; }
}
