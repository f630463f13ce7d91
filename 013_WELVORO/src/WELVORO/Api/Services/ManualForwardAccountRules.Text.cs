using System.Globalization;
using System.Text.Json;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

public static partial class ManualForwardAccountRules
{
    /// <summary>Texts compare trimmed and ignoring case; null reads as empty.</summary>
    private static bool SameText(string? left, string? right) =>
        string.Equals(left?.Trim() ?? string.Empty, right?.Trim() ?? string.Empty, StringComparison.OrdinalIgnoreCase);

    /// <summary>The broker account whose terms the execution account trades on.</summary>
    private static string AccountTermsKey(BacktestExecutionAccountRequest account) => account.BrokerAccountId.Trim();

    /// <summary>The broker whose costs the execution account pays.</summary>
    private static string CostTermsKey(BacktestExecutionAccountRequest account) => account.BrokerId.Trim();

    /// <summary>Invariant digits without trailing zeros: 10000.50 reads 10000.5.</summary>
    private static string FormatNumber(decimal value) => (value / 1.000000000000000000000000000000000m).ToString(CultureInfo.InvariantCulture);

    private static string ToCanonicalText(BacktestMarginScheduleRequest schedule) => JsonSerializer.Serialize(schedule);

    private static string ToCanonicalText(BacktestPercentageSwapValuationRequest? valuation) =>
        valuation is null ? string.Empty : JsonSerializer.Serialize(valuation);

    /// <summary>How a mismatch message names the account to use: its id, starting cash and currency.</summary>
    private static string AccountPhrase(BacktestExecutionAccountRequest account) =>
        $"execution account {account.Id} ({FormatNumber(account.StartingCash)} {account.AccountCurrency.ToUpperInvariant()})";
}
