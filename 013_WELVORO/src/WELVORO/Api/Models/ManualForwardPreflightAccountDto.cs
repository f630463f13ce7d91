namespace WELVORO.Api.Models;

/// <summary>The account a manual-forward preflight check would trade on.</summary>
public sealed record ManualForwardPreflightAccountDto
{
    public string AccountId { get; init; } = string.Empty;
    public string AccountCurrency { get; init; } = string.Empty;
    public decimal StartingCash { get; init; }
}
