/*
 * Checks CorporateActionPolicy.Validate and ValidateExecutionIdentity against one fully set
 * policy, changing one field at a time. Unset modes fail with InvalidOperationException, while
 * modes with no execution path fail with NotSupportedException. An open-order mode bound to a
 * different broker is also unsupported.
 */
using WELVORO.Core.Models;
using WELVORO.Engine.CorporateActions;
using Xunit;

namespace WELVORO.Tests.Engine;

public class CorporateActionPolicyTests
{
    private static readonly Symbol Aapl = new("AAPL", AssetClass.Equity, Market.USA);

    /// <summary>
    /// Every mode is set, and the open-order mode names its broker and account, so this base policy
    /// validates.
    /// </summary>
    private static readonly CorporateActionPolicy Policy = new()
    {
        Version = "2024.1",
        FractionalSharePolicy = CorporateActionFractionalSharePolicy.RetainFractionalShares,
        WithholdingPolicy = CorporateActionWithholdingPolicy.GrossNoWithholding,
        ShortDividendPolicy = CorporateActionShortDividendPolicy.GrossDividendDebit,
        OpenOrderPolicy = CorporateActionOpenOrderPolicy.FinraRule5330UsEquity,
        OpenOrderBrokerId = "InteractiveBrokers",
        OpenOrderBrokerAccountId = "U123"
    };

    [Fact]
    public void UnsetModesAreInvalidAndModesWithoutAnExecutionPathAreUnsupported()
    {
        Policy.Validate(Aapl);

        Assert.Throws<InvalidOperationException>(() =>
            (Policy with { WithholdingPolicy = CorporateActionWithholdingPolicy.Unspecified }).Validate(Aapl));
        Assert.Throws<NotSupportedException>(() =>
            (Policy with { FractionalSharePolicy = CorporateActionFractionalSharePolicy.CashInLieu }).Validate(Aapl));
        Assert.Throws<NotSupportedException>(() =>
            (Policy with { ShortDividendPolicy = CorporateActionShortDividendPolicy.BrokerPaymentInLieu }).Validate(Aapl));
        // The FINRA open-order mode is tied to Interactive Brokers.
        Assert.Throws<NotSupportedException>(() => (Policy with { OpenOrderBrokerId = "alpaca" }).Validate(Aapl));
    }

    [Fact]
    public void ExecutionIdentityMatchesTheNormalizedBrokerAndTheExactAccount()
    {
        // The broker id matches after trimming and ignoring case, but the account id must match
        // exactly, case included.
        Policy.ValidateExecutionIdentity(Aapl, " interactivebrokers ", "U123");

        Assert.Throws<InvalidOperationException>(() => Policy.ValidateExecutionIdentity(Aapl, "interactivebrokers", "u123"));
        // A simulated account is not bound to the configured account id.
        Policy.ValidateExecutionIdentity(Aapl, "interactivebrokers", "sim-1", simulatedAccount: true);
    }
}
