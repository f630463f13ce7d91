using System.Diagnostics.CodeAnalysis;
using WELVORO.Core.LiveBroker;

namespace WELVORO.Api.Services;

/// <summary>
/// The key of a live broker account: venue, account mode and account id, joined by ':'
/// (for example "ctrader:paper:12345"). Venue and mode are kept in their normalized lower case, the account id as given.
/// </summary>
public static class LiveAccountKey
{
    private const char Separator = ':';

    public static string Build(string providerId, bool isPaper, string accountId)
        => string.Join(Separator,
            TradingVenueIds.Normalize(providerId),
            isPaper ? LiveBrokerAccountModes.Paper : LiveBrokerAccountModes.Live,
            accountId.Trim());

    public static bool TryParse(
        string? accountKey,
        [NotNullWhen(true)] out string? providerId,
        [NotNullWhen(true)] out string? accountMode,
        [NotNullWhen(true)] out string? accountId)
    {
        providerId = accountMode = accountId = null;
        var parts = accountKey?.Trim().Split(Separator, 3);
        if (parts is not { Length: 3 } || parts.Any(string.IsNullOrWhiteSpace))
            return false;
        var mode = parts[1].Trim().ToLowerInvariant();
        if (mode is not (LiveBrokerAccountModes.Paper or LiveBrokerAccountModes.Live)
            || !TradingVenueIds.TryNormalize(parts[0], out var venue))
            return false;
        providerId = venue;
        accountMode = mode;
        accountId = parts[2].Trim();
        return true;
    }

    /// <summary>The canonical form of a key, or null when it does not parse.</summary>
    public static string? Normalize(string? accountKey)
        => TryParse(accountKey, out var providerId, out var accountMode, out var accountId)
            ? Build(providerId, accountMode == LiveBrokerAccountModes.Paper, accountId)
            : null;

    public static bool IsLive(string? accountKey)
        => TryParse(accountKey, out _, out var accountMode, out _) && accountMode == LiveBrokerAccountModes.Live;
}
