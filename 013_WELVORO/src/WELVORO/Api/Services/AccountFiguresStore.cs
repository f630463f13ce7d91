using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;

namespace WELVORO.Api.Services;

/// <summary>
/// The account figures snapshot that the account-figure routes return. It is read from the broker
/// accounts that live sessions hold open; GetFigures hands back the last snapshot, RefreshAsync
/// re-reads the accounts first.
/// </summary>
public sealed class AccountFiguresStore(IAccountFiguresTargetSource targets, TimeProvider? clock = null)
{
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    private AccountFiguresListResponse? _latest;

    public AccountFiguresListResponse GetFigures() => Volatile.Read(ref _latest) ?? Read();

    public Task<AccountFiguresListResponse> RefreshAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(Read());
    }

    private AccountFiguresListResponse Read()
    {
        DateTime nowUtc = _clock.GetUtcNow().UtcDateTime;
        // Blank keys are dropped and case-only duplicates keep the first entry, as the figures
        // service keys its trackers.
        List<AccountFiguresDto> accounts = targets.GetAccountFiguresTargets()
            .Where(t => !string.IsNullOrWhiteSpace(t.AccountKey))
            .GroupBy(t => t.AccountKey, StringComparer.OrdinalIgnoreCase)
            .Select(g => Build(g.First(), nowUtc))
            .OrderBy(a => a.AccountKey, StringComparer.OrdinalIgnoreCase)
            .ToList();
        AccountFiguresListResponse response = new() { Accounts = accounts, AsOfUtc = nowUtc };
        Volatile.Write(ref _latest, response);
        return response;
    }

    private static AccountFiguresDto Build(AccountFiguresTarget target, DateTime nowUtc) =>
        AccountFiguresService.FromTarget(target, AccountDayConvention.Server, target.PushedBalance, AccountFiguresService.NoPeriodHistory, nowUtc);
}
