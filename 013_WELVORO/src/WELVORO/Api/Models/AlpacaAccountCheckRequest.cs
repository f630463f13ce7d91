namespace WELVORO.Api.Models;

/// <summary>Alpaca credentials to check: paper or live, at the base URL given or Alpaca's own.</summary>
public sealed class AlpacaAccountCheckRequest
{
    public string? ApiKey { get; init; }
    public string? ApiSecret { get; init; }
    public bool IsPaper { get; set; } = true;
    public string? BaseUrl { get; init; }
}
