/*
 * Holds the corporate-action handling modes and the broker and account they are bound to, and
 * exposes two guard methods that return nothing and throw on any failure. Validate checks the
 * record on its own: version, each mode, the broker identity, and which modes may run.
 * ValidateExecutionIdentity calls Validate and then compares the configured broker and account
 * with the ones supplied by the caller.
 */
using WELVORO.Core.Models;

namespace WELVORO.Engine.CorporateActions;

public sealed record CorporateActionPolicy
{
    public required string Version { get; init; }
    public required CorporateActionFractionalSharePolicy FractionalSharePolicy { get; init; }
    public required CorporateActionWithholdingPolicy WithholdingPolicy { get; init; }
    public required CorporateActionShortDividendPolicy ShortDividendPolicy { get; init; }
    public required CorporateActionOpenOrderPolicy OpenOrderPolicy { get; init; }
    public required string OpenOrderBrokerId { get; init; }
    public required string OpenOrderBrokerAccountId { get; init; }

    public void Validate(Symbol symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);

        if (string.IsNullOrWhiteSpace(Version))
            throw new InvalidOperationException($"Corporate-action policy version must be configured before execution for {symbol}.");

        // Enum.IsDefined rejects integers cast into an enum that match no member. The default
        // check also rejects the zero value, even where zero names a defined member.
        if (!Enum.IsDefined(FractionalSharePolicy)
            || !Enum.IsDefined(WithholdingPolicy)
            || !Enum.IsDefined(ShortDividendPolicy)
            || !Enum.IsDefined(OpenOrderPolicy)
            || FractionalSharePolicy == default
            || WithholdingPolicy == default
            || ShortDividendPolicy == default
            || OpenOrderPolicy == default)
        {
            throw new InvalidOperationException(
                $"Corporate-action policy fractional-share, withholding, short-dividend or open-order handling is invalid for {symbol}.");
        }

        // Blank ids are rejected here, before Normalize is called on them.
        if (string.IsNullOrWhiteSpace(OpenOrderBrokerId) || string.IsNullOrWhiteSpace(OpenOrderBrokerAccountId))
        {
            throw new InvalidOperationException(
                $"Corporate-action policy for {symbol} requires a configured broker and broker account identity.");
        }

        var brokerId = WELVORO.Core.LiveBroker.TradingVenueIds.Normalize(OpenOrderBrokerId);
        // Only the FinraRule5330UsEquity open-order mode ties the broker to the InteractiveBrokers
        // id; other modes accept any non-blank broker id.
        var optionsOpenOrderRequired = OpenOrderPolicy == CorporateActionOpenOrderPolicy.FinraRule5330UsEquity;

        if (optionsOpenOrderRequired && brokerId != WELVORO.Core.LiveBroker.TradingVenueIds.InteractiveBrokers)
        {
            throw new NotSupportedException(
                $"Corporate-action policy {Version} for {symbol} is not executable without a canonical non-placeholder broker identity. Use the shipped {WELVORO.Core.LiveBroker.TradingVenueIds.InteractiveBrokers} identifier verified against its pinned broker-dependency manifest, not '{OpenOrderBrokerId}'.");
        }

        // These three mode checks run after the identity checks, so a policy with both a blank
        // broker and an unsupported mode throws InvalidOperationException, not
        // NotSupportedException.
        if (FractionalSharePolicy == CorporateActionFractionalSharePolicy.CashInLieu)
            throw new NotSupportedException(
                $"Corporate-action policy {Version} for {symbol} requires native cash-in-lieu execution.");

        if (WithholdingPolicy == CorporateActionWithholdingPolicy.BrokerWithholding)
            throw new NotSupportedException(
                $"Corporate-action policy {Version} for {symbol} does not yet implement the {nameof(CorporateActionWithholdingPolicy.BrokerWithholding)} withholding mode.");

        if (ShortDividendPolicy == CorporateActionShortDividendPolicy.BrokerPaymentInLieu)
            throw new NotSupportedException(
                $"Corporate-action policy {Version} for {symbol} does not yet implement {nameof(CorporateActionShortDividendPolicy.BrokerPaymentInLieu)} short-dividend handling.");
    }

    public void ValidateExecutionIdentity(
        Symbol symbol,
        string brokerId,
        string brokerAccountId,
        bool simulatedAccount = false)
    {
        // The full configuration check runs first, so the identity comparison only ever sees a
        // policy that passed Validate.
        Validate(symbol);
        var configuredBrokerId = WELVORO.Core.LiveBroker.TradingVenueIds.Normalize(OpenOrderBrokerId);
        var expectedBrokerId = WELVORO.Core.LiveBroker.TradingVenueIds.Normalize(brokerId);
        // Both broker ids go through Normalize before the ordinal comparison, so the configured
        // and supplied values are compared in the same form.
        var brokerIdMatches = string.Equals(configuredBrokerId, expectedBrokerId, StringComparison.Ordinal);
        // A simulated account waives only the account match. For example, configured account "A",
        // supplied "B" and simulatedAccount true passes if the broker ids match.
        var accountIdMatches = string.Equals(
            OpenOrderBrokerAccountId,
            brokerAccountId,
            StringComparison.Ordinal) || simulatedAccount;

        if (!brokerIdMatches || !accountIdMatches)
        {
            throw new InvalidOperationException(
                $"Corporate-action policy {Version} for {symbol} is configured for '{configuredBrokerId}' / '{OpenOrderBrokerAccountId}' and must match the verified broker identity '{expectedBrokerId}' / live account '{brokerAccountId}'.");
        }
    }
}
