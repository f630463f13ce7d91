using System.Collections.Concurrent;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// Each verified user's trading-account settings, by account key, held while the API runs. An
/// account must be named by a valid account key; one-click trading on a live account needs the
/// account's mode to be known to the trading service.
/// </summary>
public sealed class TradingAccountSettingsStore
{
    private readonly ConcurrentDictionary<(string UserId, string AccountId), TradingAccountSettingsDto> settings = new();

    public IReadOnlyList<TradingAccountSettingsDto> ListAll(string userId)
        => settings.Where(entry => entry.Key.UserId == userId)
            .Select(entry => entry.Value)
            .OrderBy(entry => entry.AccountId, StringComparer.Ordinal)
            .ToList();

    /// <summary>The account's settings; an account never saved has one-click off.</summary>
    public TradingAccountSettingsDto Get(string accountId, string userId)
    {
        var key = NormalizeAccount(accountId);
        return settings.TryGetValue((userId, key), out var saved)
            ? saved
            : new TradingAccountSettingsDto { AccountId = key };
    }

    public TradingAccountSettingsDto Save(string accountId, TradingAccountSettingsUpdateRequest request, string userId, string? accountMode)
    {
        ArgumentNullException.ThrowIfNull(request);
        var key = NormalizeAccount(accountId);
        if (request.OneClickEnabled && LiveAccountKey.IsLive(key) && accountMode is null)
            throw new TradingSettingsValidationException(409, "account_mode_unknown", $"The mode of account {key} is not known; connect it before turning on one-click trading.");
        var saved = new TradingAccountSettingsDto
        {
            AccountId = key,
            AccountMode = accountMode,
            OneClickEnabled = request.OneClickEnabled,
            UpdatedAtUtc = DateTime.UtcNow,
        };
        settings[(userId, key)] = saved;
        return saved;
    }

    /// <summary>Saves one-click for every named account, or for none when one is refused.</summary>
    public IReadOnlyList<TradingAccountSettingsDto> SaveOneClickBulk(TradingAccountOneClickBulkRequest request, string userId, Func<string, string?> accountMode)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.AccountIds.Count == 0)
            throw new TradingSettingsValidationException(400, "invalid_request", "Name at least one account.");
        var keys = request.AccountIds.Select(NormalizeAccount).Distinct(StringComparer.Ordinal).ToList();
        var unknown = keys.FirstOrDefault(key => request.OneClickEnabled && LiveAccountKey.IsLive(key) && accountMode(key) is null);
        if (unknown is not null)
            throw new TradingSettingsValidationException(409, "account_mode_unknown", $"The mode of account {unknown} is not known; connect it before turning on one-click trading.");
        var update = new TradingAccountSettingsUpdateRequest { OneClickEnabled = request.OneClickEnabled };
        return keys.Select(key => Save(key, update, userId, accountMode(key))).ToList();
    }

    private static string NormalizeAccount(string accountId)
        => LiveAccountKey.Normalize(accountId)
            ?? throw new TradingSettingsValidationException(400, "invalid_account", $"'{accountId}' is not an account key (venue:live|paper:account).");
}
