/*
 * Compares a participant's backtest request with the replay session's stored request and returns a
 * message for the first difference, or null when they agree. DescribeParticipantMismatch requires
 * exactly one participant account. It then checks that account field by field through
 * DescribeAccountDifference, then the reporting currency, then the margin schedules through
 * DescribeMarginScheduleDifference. Every check returns on the first difference found, so later
 * differences go unreported.
 */
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// Central validation for the ACCOUNT a replay can use. The draft replay's EXECUTION ACCOUNT is its
/// one account; every seat, preparation seat, and manually test participant must use that account.
/// </summary>
public static partial class ManualForwardAccountRules
{
    /// <summary>
    /// Appended to the account, currency and margin mismatch messages that
    /// DescribeParticipantMismatch builds.
    /// </summary>
    public const string OneAccountRule =
        "Every participant of a replay trades the replay's one account; change the participant to use it.";

    /// <summary>
    /// Describes the first account difference, or returns null when the execution accounts match.
    /// </summary>
    public static string? DescribeAccountDifference(
        BacktestExecutionAccountRequest session,
        BacktestExecutionAccountRequest other)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(other);

        // Fields are checked in a fixed order and the first difference wins. Ids are trimmed and
        // compared ordinally, so ' acct ' matches 'acct' but a difference in case still counts.
        if (!string.Equals(session.Id.Trim(), other.Id.Trim(), StringComparison.Ordinal))
            return $"This session was assigned execution account {other.Id}, but its backtest stored {session.Id}.";
        // Each message names the participant's value (other) as the assigned one and the session's
        // value as what the backtest stored.
        if (!SameText(AccountTermsKey(session), AccountTermsKey(other)))
            return $"This session was assigned account terms {AccountTermsKey(other)}, but its backtest stored {AccountTermsKey(session)}.";
        if (!SameText(CostTermsKey(session), CostTermsKey(other)))
            return $"This session was assigned cost terms {CostTermsKey(other)}, but its backtest stored {CostTermsKey(session)}.";
        if (!SameText(session.AccountCurrency, other.AccountCurrency))
            return $"This session was assigned an account in {other.AccountCurrency.ToUpperInvariant()}, but its backtest stored {session.AccountCurrency.ToUpperInvariant()}";
        // Numeric fields need exact equality, with no tolerance.
        if (session.StartingCash != other.StartingCash)
            return $"This session was assigned a {FormatNumber(other.StartingCash)} account, but its backtest stored {FormatNumber(session.StartingCash)}";
        if (!SameText(session.AccountingMode, other.AccountingMode))
            return $"This session was assigned account mode {other.AccountingMode}, but its backtest stored {session.AccountingMode}";
        if (!SameText(session.TotalMarginCalculationMode, other.TotalMarginCalculationMode))
            return $"This session was assigned margin mode {other.TotalMarginCalculationMode}, but its backtest stored {session.TotalMarginCalculationMode}";
        // Boolean mismatches use fixed messages, one for each direction.
        if (session.EnforceMargin != other.EnforceMargin)
            return other.EnforceMargin
                ? "This session was assigned EnforceMargin=True, but its backtest stored False."
                : "This session was assigned EnforceMargin=False, but its backtest stored True.";
        if (session.StopOutLevelPct != other.StopOutLevelPct)
            return $"This session was assigned a {FormatNumber(other.StopOutLevelPct)} stop-out level, but its backtest stored {FormatNumber(session.StopOutLevelPct)}";
        if (!SameText(session.MarginLiquidationPolicy, other.MarginLiquidationPolicy))
            return $"This session was assigned margin policy {other.MarginLiquidationPolicy}, but its backtest stored {session.MarginLiquidationPolicy}";
        if (session.EnableSwaps != other.EnableSwaps)
            return other.EnableSwaps
                ? "This session was assigned EnableSwaps=True, but its backtest stored False."
                : "This session was assigned EnableSwaps=False, but its backtest stored True.";
        // Both sides are trimmed and a null path counts as empty, so null matches '  '. The
        // message leaves the paths themselves out.
        if (!string.Equals(session.SwapRatesPath?.Trim() ?? string.Empty, other.SwapRatesPath?.Trim() ?? string.Empty, StringComparison.Ordinal))
            return "This session was assigned different admitted swap rates than its backtest stored.";
        // Valuations are compared by their canonical text, ordinally.
        if (!string.Equals(ToCanonicalText(session.PercentageSwapValuation), ToCanonicalText(other.PercentageSwapValuation), StringComparison.Ordinal))
            return "This session was assigned a different percentage-swap valuation than its backtest stored. Market data is the same; this is swap valuation, not market evidence.";

        return null;
    }

    public static string? DescribeMarginScheduleDifference(
        IReadOnlyList<BacktestMarginScheduleRequest> session,
        IReadOnlyList<BacktestMarginScheduleRequest> other)
    {
        // A difference in count is reported before any contents are compared.
        if (session.Count != other.Count)
            return $"{other.Count} executable margin schedules were assigned, but its backtest stored {session.Count}";

        // Both lists become canonical text sorted ordinally, so order does not matter but
        // duplicates do: [A, B] matches [B, A], while [A, A] does not match [A, B].
        var sessionRecords = session.Select(ToCanonicalText).OrderBy(value => value, StringComparer.Ordinal).ToList();
        var otherRecords = other.Select(ToCanonicalText).OrderBy(value => value, StringComparer.Ordinal).ToList();
        return sessionRecords.SequenceEqual(otherRecords, StringComparer.Ordinal)
            ? null
            : "At least one executable margin schedule differs. Market data is the same; this is accounting state, not market evidence.";
    }

    public static string? DescribeParticipantMismatch(
        BacktestRequest session,
        BacktestRequest other,
        string participantLabel)
    {
        // Zero or several participant accounts are refused before any field comparison. This
        // message does not append OneAccountRule.
        if (other.ExecutionAccounts.Count != 1)
        {
            return $"{participantLabel} tried to create {other.ExecutionAccounts.Count} execution accounts." +
                " A session has exactly one account; the replay's accounts are the replay's, not yours - open the replay, test it, then come back here and leave accounts() out.";
        }

        // The session must hold at least one account. Its first account is the one the participant
        // must match, and it is named in the remedy text.
        var account = session.ExecutionAccounts[0];
        var accountMismatch = DescribeAccountDifference(account, other.ExecutionAccounts[0]);
        if (accountMismatch is not null)
            return $"{participantLabel}: {accountMismatch} - use {AccountPhrase(account)}. {OneAccountRule}";
        // Reporting currency sits on the request, not on the account, so it is checked only once
        // the account fields agree.
        if (!SameText(session.PortfolioReportingCurrency, other.PortfolioReportingCurrency))
        {
            return $"{participantLabel} evaluates in {other.PortfolioReportingCurrency.ToUpperInvariant()}, but its session replays in {session.PortfolioReportingCurrency.ToUpperInvariant()} - use {AccountPhrase(account)}. {OneAccountRule}";
        }

        // Schedules are compared last, so null here means the participant agrees with the session
        // on everything checked.
        var marginMismatch = DescribeMarginScheduleDifference(session.MarginSchedules, other.MarginSchedules);
        return marginMismatch is not null
            ? $"{participantLabel}: {marginMismatch} - use {AccountPhrase(account)}. {OneAccountRule}"
            : null;
    }
}
