/*
 * Supports fixed-risk orders and cross-account alerts. The code works out an alert's direction
 * from several request fields, finds the running broker-backed session for an account and ticker,
 * picks an account mode, and converts a share count into an account-currency amount. It also snaps
 * a value to an allowed step and formats account labels and stop/take summaries. These helpers
 * read the shared sessions collection but never modify it. A null result means the value could not
 * be resolved; for the quantity method, the out reason usually says why.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    /// <summary>
    /// Checks sources in a fixed order and returns the first that gives one of the two direction
    /// values: the action word, then a button parameter, then substrings of the action id, then the
    /// request's own direction. For the action word, each direction accepts two spellings, and both
    /// map to the first spelling. Example: an action word equal to the second spelling of the first
    /// direction returns the first spelling. Returns null when nothing matches.
    /// </summary>
    internal static string? ResolveAlertTarget(CrossAccountAlertExecutionRequest request)
    {
        var actionWord = request.ActionWord?.Trim().ToUpperInvariant();
        if (actionWord == Localization.Messages.ajV() || actionWord == Localization.Messages.ajv())
            return Localization.Messages.ajV();
        if (actionWord == Localization.Messages.ajW() || actionWord == Localization.Messages.ajw())
            return Localization.Messages.ajW();

        // The button value is accepted only if, after trimming and upper-casing, it already equals
        // one of the two canonical values; alternate spellings are not mapped here.
        if (request.ButtonParameters.TryGetValue(Localization.Messages.np(), out var raw))
        {
            var buttonDirection = raw?.ToString()?.Trim().ToUpperInvariant();
            if (buttonDirection == Localization.Messages.ajV() || buttonDirection == Localization.Messages.ajW())
                return buttonDirection;
        }

        if (!string.IsNullOrWhiteSpace(request.ActionId))
        {
            // Matching is by substring, so an id that contains markers for both directions
            // resolves to the first direction, because that test runs first.
            var id = request.ActionId.Trim().ToLowerInvariant();
            if (id.Contains(Localization.Messages.dKn()) || id.Contains(Localization.Messages.dKO()))
                return Localization.Messages.ajV();
            if (id.Contains(Localization.Messages.dKo()) || id.Contains(Localization.Messages.dKP()))
                return Localization.Messages.ajW();
        }

        var direction = request.Direction?.Trim().ToUpperInvariant();
        return direction == Localization.Messages.ajV() || direction == Localization.Messages.ajW()
            ? direction
            : null;
    }

    /// <summary>
    /// Considers only running, local, broker-backed sessions on the given account whose request
    /// symbol or resolved ticker matches, ignoring case. The first match is kept unless a later one
    /// is active while the kept one is passive. So with two active matches, the earlier one in
    /// enumeration order wins.
    /// </summary>
    private LiveSessionEntry? FindSessionByTicker(string accountId, string ticker)
    {
        LiveSessionEntry? best = null;
        foreach (var session in sessions.Values)
        {
            if (session.IsRemote
                || session.Status != LiveSessionStatus.Running
                || !IsBrokerBacked(session)
                || !string.Equals(GetBrokerAccountId(session), accountId, StringComparison.OrdinalIgnoreCase))
                continue;

            if (!string.Equals(session.Request.Symbol?.Trim(), ticker, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(GetSessionSymbol(session).Ticker, ticker, StringComparison.OrdinalIgnoreCase))
                continue;

            if (best is null || (IsPassive(best) && IsActive(session)))
                best = session;
        }

        return best;
    }

    /// <summary>
    /// Any other broker gets the fixed first mode at once. For the matching broker, the profile's
    /// account type is checked by substring first. Failing that, the first running local session on
    /// the account supplies its accounting mode as text. With no such session, a default mode is
    /// returned.
    /// </summary>
    private string ResolveAccountMode(string broker, string accountId, WELVORO.Api.Models.LiveBrokerAccountProfile? cTraderProfile)
    {
        if (broker != Localization.Messages.mB())
            return Localization.Messages.dJt();

        var accountType = cTraderProfile?.AccountType;
        if (accountType is { Length: > 0 })
        {
            if (accountType.Contains(Localization.Messages.nM(), StringComparison.OrdinalIgnoreCase))
                return Localization.Messages.dJt();
            if (accountType.Contains(Localization.Messages.dKs(), StringComparison.OrdinalIgnoreCase))
                return Localization.Messages.dKT();
        }

        // Unlike FindSessionByTicker, this loop does not require broker backing, and it returns on
        // the first qualifying session.
        foreach (var session in sessions.Values)
        {
            if (session.IsRemote
                || session.Status != LiveSessionStatus.Running
                || !string.Equals(GetBrokerAccountId(session), accountId, StringComparison.OrdinalIgnoreCase))
                continue;

            var mode = GetAccountingMode(session);
            return mode.ToString();
        }

        return Localization.Messages.dKT();
    }

    /// <summary>
    /// Result is shares × contract multiplier × account currency per quote currency. Example: 10
    /// shares, multiplier 100 and rate 1.1 give 1100. Returns null with a reason when shares are
    /// missing or non-positive, the quote currency is unknown, no conversion quote exists, or the
    /// rate is not positive.
    /// </summary>
    private decimal? ComputeFixedRiskQuantity(LiveSessionEntry session, decimal? shares, string accountCurrency, out string? unavailableReason)
    {
        unavailableReason = null;
        if (!shares.HasValue || !(shares.GetValueOrDefault() > 0m))
        {
            unavailableReason = Localization.Messages.dKU();
            return null;
        }

        var contract = GetQuantityContract(session);
        string? quoteCurrency = ResolveInstrumentSpec(session, GetSessionSymbol(session))?.QuoteCurrency?.Trim().ToUpperInvariant();
        // A fallback quote currency is used only when the instrument spec gives none and the
        // session is marked as having an implicit quote currency.
        if (string.IsNullOrWhiteSpace(quoteCurrency) && HasImplicitQuoteCurrency(session))
            quoteCurrency = Localization.Messages.mM();
        if (string.IsNullOrWhiteSpace(quoteCurrency))
        {
            unavailableReason = Localization.Messages.dKu() + session.Symbol.Ticker + Localization.Messages.Bc();
            return null;
        }

        var conversionCurrency = ResolveConversionCurrency(GetSessionSymbol(session), quoteCurrency, accountCurrency);
        var conversion = GetRiskConversionQuote(session, conversionCurrency, accountCurrency, DateTime.UtcNow);
        if (conversion is null)
        {
            unavailableReason = Localization.Messages.dKV() + conversionCurrency + Localization.Messages.dKv() + accountCurrency + Localization.Messages.dKW();
            return null;
        }

        if (conversion.AccountCurrencyPerQuoteCurrency <= 0m)
        {
            unavailableReason = Localization.Messages.dKw();
            return null;
        }

        var notional = shares.Value * contract.ContractMultiplier * conversion.AccountCurrencyPerQuoteCurrency;
        // A non-positive product returns null without setting unavailableReason.
        if (notional <= 0m)
            return null;

        return notional;
    }

    /// <summary>
    /// First clamps to the range, setting a reason at either bound. Otherwise it finds the grid
    /// point at or below value, counted in steps from minimum, and the next point up. The next
    /// point is dropped when roundDown is set or when it would exceed maximum. The method returns
    /// whichever point, times unitValue, is closer to target, and ties go to the lower one.
    /// Example: value 7.3, minimum 1, step 2 give lower 7 and upper 9; with unitValue 10 and target
    /// 80 both miss by 10, so 7 is returned.
    /// </summary>
    private static decimal NearestSteppedValue(decimal value, decimal minimum, decimal step, decimal maximum, bool roundDown, decimal target, decimal unitValue, out string? reason)
    {
        reason = null;
        if (value <= minimum)
        {
            reason = Localization.Messages.dKX();
            return minimum;
        }

        if (value >= maximum)
        {
            reason = Localization.Messages.dKx();
            return maximum;
        }

        // A non-positive step skips snapping and returns the value unchanged.
        if (step <= 0m)
            return value;

        var lower = minimum + decimal.Truncate((value - minimum) / step) * step;
        var upper = !roundDown && lower + step <= maximum ? lower + step : lower;

        var lowerDeficit = Math.Abs(target - lower * unitValue);
        if (Math.Abs(target - upper * unitValue) < lowerDeficit)
            return upper;

        return lower;
    }

    /// <summary>
    /// Joins broker name, mode and account with the same separator. A profile broker name takes
    /// priority over the formatted broker, and a positive trader login replaces the account id,
    /// formatted with the invariant culture.
    /// </summary>
    private static string BuildAccountLabel(string broker, bool isLive, string accountId, WELVORO.Api.Models.LiveBrokerAccountProfile? cTraderProfile)
    {
        var brokerName = !string.IsNullOrWhiteSpace(cTraderProfile?.BrokerName)
            ? cTraderProfile.BrokerName.Trim()
            : FormatBrokerName(broker);

        // One broker value gets its own fixed mode word whatever isLive says.
        var mode = broker == Localization.Messages.FE()
            ? Localization.Messages.dKz()
            : isLive ? Localization.Messages.aAY() : Localization.Messages.aAx();

        var login = cTraderProfile?.TraderLogin;
        var account = login.HasValue && login.GetValueOrDefault() > 0L
            ? login.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : accountId;

        return $"{brokerName}{Localization.Messages.bCP()}{mode}{Localization.Messages.bCP()}{account}";
    }

    /// <summary>
    /// Includes only positive stop-loss and take-profit values, each formatted invariantly with a
    /// prefix and a suffix. Returns an empty string when neither is positive, so callers can append
    /// the result directly.
    /// </summary>
    private static string FormatRiskSummary(decimal? stopLoss, decimal? takeProfit)
    {
        var parts = new List<string>(2);
        if (stopLoss.HasValue && stopLoss.GetValueOrDefault() > 0m)
            parts.Add(Localization.Messages.dkA() + stopLoss.Value.ToString(Localization.Messages.Dp(), System.Globalization.CultureInfo.InvariantCulture) + Localization.Messages.dka());

        if (takeProfit.HasValue && takeProfit.GetValueOrDefault() > 0m)
            parts.Add(Localization.Messages.dkB() + takeProfit.Value.ToString(Localization.Messages.Dp(), System.Globalization.CultureInfo.InvariantCulture) + Localization.Messages.dka());

        return parts.Count == 0
            ? string.Empty
            : Localization.Messages.Cx() + string.Join(Localization.Messages.BC(), parts) + Localization.Messages.tQ();
    }

    /// <summary>
    /// Follows the same rules as FormatRiskSummary, but with different prefixes and no suffix after
    /// each value.
    /// </summary>
    private static string FormatRiskSummaryCompact(decimal? stopLoss, decimal? takeProfit)
    {
        var parts = new List<string>(2);
        if (stopLoss.HasValue && stopLoss.GetValueOrDefault() > 0m)
            parts.Add(Localization.Messages.dkb() + stopLoss.Value.ToString(Localization.Messages.Dp(), System.Globalization.CultureInfo.InvariantCulture));

        if (takeProfit.HasValue && takeProfit.GetValueOrDefault() > 0m)
            parts.Add(Localization.Messages.dkC() + takeProfit.Value.ToString(Localization.Messages.Dp(), System.Globalization.CultureInfo.InvariantCulture));

        return parts.Count == 0
            ? string.Empty
            : Localization.Messages.Cx() + string.Join(Localization.Messages.BC(), parts) + Localization.Messages.tQ();
    }
}
