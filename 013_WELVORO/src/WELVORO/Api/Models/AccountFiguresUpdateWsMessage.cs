namespace WELVORO.Api.Models;

/// <summary>Tells clients that one account's figures changed, with the figures.</summary>
public sealed class AccountFiguresUpdateWsMessage
{
    public string Type => "accountFiguresUpdate";
    public AccountFiguresDto? Account { get; init; }
}
