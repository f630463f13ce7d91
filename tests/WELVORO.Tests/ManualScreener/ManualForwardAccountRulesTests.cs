/*
 * Checks the messages that compare the first request passed, the one a session stored, with the
 * second, the one a participant brings. The account count is checked first, then the single
 * account field by field, reporting only the first difference, then the reporting currency. Margin
 * schedules are compared as unordered lists that keep duplicates. A null message means there is no
 * difference.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using Xunit;

namespace WELVORO.Tests.ManualScreener;

public class ManualForwardAccountRulesTests
{
    /// <summary>
    /// Builds an account through the positional constructor with blank values, then sets the fields
    /// the rules compare; the default currency is lowercase.
    /// </summary>
    private static BacktestExecutionAccountRequest Account(string id = "acc-1", string currency = "usd", decimal cash = 10000m) =>
        new("", "", "", "", 0m, "", "", false, null, "", false, "", new BacktestPercentageSwapValuationRequest())
        {
            Id = id,
            BrokerId = "ctrader",
            BrokerAccountId = "42",
            AccountCurrency = currency,
            StartingCash = cash,
            AccountingMode = "Netting",
            TotalMarginCalculationMode = "Sum",
            MarginLiquidationPolicy = "LargestLossFirst"
        };

    private static BacktestMarginScheduleRequest Schedule(string symbol) => new(symbol, 0, null, null, 0m, "USD", null);

    /// <summary>
    /// Only the accounts, margin schedules and reporting currency vary; every other request field
    /// stays blank.
    /// </summary>
    private static BacktestRequest Request(List<BacktestExecutionAccountRequest> accounts, List<BacktestMarginScheduleRequest>? schedules = null,
        string reporting = "USD") =>
        new([], DateTime.UnixEpoch, DateTime.UnixEpoch, "", ExecutionAccounts: accounts, MarginSchedules: schedules ?? [])
        {
            PortfolioReportingCurrency = reporting
        };

    [Fact]
    public void AParticipantWithOtherThanOneAccountIsRefusedBeforeAnyAccountIsCompared()
    {
        // The second request holds two accounts, and that count is refused before either account
        // is compared.
        var message = ManualForwardAccountRules.DescribeParticipantMismatch(
            Request([Account()]), Request([Account(), Account("acc-2")]), "Seat 2");

        Assert.StartsWith("Seat 2 tried to create 2 execution accounts.", message);
    }

    [Fact]
    public void OnlyTheFirstAccountDifferenceIsReportedNamingTheAssignedValueFirst()
    {
        // The ids differ in case and the currencies too: the id check runs first and is case-sensitive.
        var message = ManualForwardAccountRules.DescribeParticipantMismatch(
            Request([Account()]), Request([Account(" ACC-1 ", currency: "eur")]), "Seat 2");

        // The assigned id is quoted with its padding. The stored account's id, cash and
        // upper-cased currency follow, then the shared one-account rule.
        Assert.Equal("Seat 2: This session was assigned execution account  ACC-1 , but its backtest stored acc-1. - use execution account acc-1 (10000 USD). "
            + ManualForwardAccountRules.OneAccountRule, message);
        // Ids are compared after trimming, so a leading space alone is no difference; currencies
        // are trimmed and matched without regard to case.
        Assert.Null(ManualForwardAccountRules.DescribeAccountDifference(Account(), Account(" acc-1", currency: " USD ")));
        // The cash is printed with its trailing zero dropped, so 12500.50 appears as 12500.5.
        Assert.Equal("This session was assigned a 12500.5 account, but its backtest stored 10000",
            ManualForwardAccountRules.DescribeAccountDifference(Account(), Account(cash: 12500.50m)));
    }

    [Fact]
    public void TheReportingCurrencyIsCheckedOnceTheAccountMatches()
    {
        // The accounts match, so the check moves on to the reporting currency, which the message
        // shows in upper case.
        var message = ManualForwardAccountRules.DescribeParticipantMismatch(
            Request([Account()]), Request([Account()], reporting: "eur"), "Seat 2");

        Assert.StartsWith("Seat 2 evaluates in EUR, but its session replays in USD", message);
    }

    [Fact]
    public void MarginSchedulesCompareAsUnorderedListsKeepingDuplicates()
    {
        // The same entries in a different order count as no difference.
        Assert.Null(ManualForwardAccountRules.DescribeMarginScheduleDifference([Schedule("A"), Schedule("B")], [Schedule("B"), Schedule("A")]));
        // The counts are equal, but two A entries against A and B differ, so duplicates are
        // counted.
        Assert.NotNull(ManualForwardAccountRules.DescribeMarginScheduleDifference([Schedule("A"), Schedule("A")], [Schedule("A"), Schedule("B")]));
        // The counts differ, and the message gives the second list's count first.
        Assert.Equal("1 executable margin schedules were assigned, but its backtest stored 2",
            ManualForwardAccountRules.DescribeMarginScheduleDifference([Schedule("A"), Schedule("B")], [Schedule("A")]));
    }
}
