namespace WELVORO.Api.Models;

/// <summary>The account figures snapshot: one normalized object per visible broker account.</summary>
public sealed class AccountFiguresListResponse
{
    public IReadOnlyList<AccountFiguresDto> Accounts { get; init; } = [];
    public DateTime AsOfUtc { get; init; }
}
