/*
 * Compiles a backtest commission schedule into a coverage, rate, implicit rate and currency tuple,
 * and checks whether two cTrader comparison requests match field by field. BuildCommissionTuple
 * accepts only two shapes. The first is an empty schedule, which yields a zero rate. The second is
 * a single component whose schedule-level and component-level settings match exact literals. Any
 * other shape throws NotSupportedException. AreRequestsEquivalent compares each listed field
 * independently, using ordinal, case-sensitive string comparison and == for everything else.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Core.Models;
using WELVORO.Core.Services;
using WELVORO.Simulation;

namespace WELVORO.Api.Services;

public sealed partial class CTraderComparisonService : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Returns the commission tuple in the order coverage, rate, implicit rate, currency. The
    /// implicit rate is zero in both success paths, and the currency always comes from the schedule
    /// rather than the component.
    /// </summary>
    internal static (string Coverage, decimal Rate, decimal ImplicitRate, string Currency) BuildCommissionTuple(BacktestCommissionScheduleRequest schedule)
    {
        // The schedule is dereferenced right after this, so a null argument fails here with
        // ArgumentNullException rather than a NullReferenceException further on.
        ArgumentNullException.ThrowIfNull(schedule);
        // An empty component list means no commission. It is not checked against the
        // schedule-level settings, so an empty schedule with any accumulation or settlement values
        // still gives ("Round", 0, 0, currency).
        if (schedule.Components.Count == 0)
            return ("Round", decimal.Zero, decimal.Zero, schedule.Currency);
        // Every schedule-level setting must match its literal exactly under ordinal comparison, so
        // "round" or "account" in a different case is rejected. A non-null group id or a non-zero
        // rounding increment also rejects the schedule, as does any count other than one
        // component.
        if (schedule.Components.Count != 1
            || !string.Equals(schedule.AccumulationPeriod, "Round", StringComparison.Ordinal)
            || schedule.AccumulationGroupId != null
            || !string.Equals(schedule.AccumulationScope, "None", StringComparison.Ordinal)
            || !string.Equals(schedule.SettlementMode, "Account", StringComparison.Ordinal)
            || !string.Equals(schedule.SettlementRounding, "Round", StringComparison.Ordinal)
            || schedule.SettlementRoundingIncrement != decimal.Zero
            || !string.Equals(schedule.OrderAssessmentLifecycle, "CreationThrough1stFill", StringComparison.Ordinal))
            throw new NotSupportedException("cTrader commission schedule WELVORO compilation is limited to one side-scoped visible component; broker-private rollups remain outside the WELVORO backtest result.");
        // Indexing is within range because the check above guarantees exactly one component.
        var component = schedule.Components[0];
        // The component must be order-scoped, trade-value based and side-scoped, with no minimum,
        // maximum, notional cap, rounding increment or tiers. Its rate must be strictly positive,
        // so a single component with rate 0 throws even though an empty schedule is accepted as
        // zero.
        if (!string.Equals(component.AssessmentScope, "Order", StringComparison.Ordinal)
            || !string.Equals(component.Basis, "TradeValue", StringComparison.Ordinal)
            || !string.Equals(component.Side, "Side", StringComparison.Ordinal)
            || component.Rate <= decimal.Zero
            || component.Minimum != decimal.Zero
            || component.Maximum != decimal.Zero
            || component.MaximumPercentNotional != decimal.Zero
            || !string.Equals(component.Rounding, "Round", StringComparison.Ordinal)
            || component.RoundingIncrement != decimal.Zero
            || component.Tiers.Count != 0)
            throw new NotSupportedException("Only side-scoped cTrader visible commission can be compiled; trader-scoped and non-visible schedules remain declared but unapplied.");
        // The coverage label comes from ExecutionCommissionRuleCatalog.Component and the
        // component's rate passes through unchanged. For example, a rate of 0.00003 with currency
        // USD gives (Component, 0.00003, 0, USD).
        return (ExecutionCommissionRuleCatalog.Component, component.Rate, decimal.Zero, schedule.Currency);
    }

    /// <summary>
    /// The &amp;&amp; chain short-circuits at the first field that differs. The static
    /// string.Equals treats two null strings as equal, so fields left unset on both requests still
    /// match.
    /// </summary>
    internal static bool AreRequestsEquivalent(CTraderComparisonRequest left, CTraderComparisonRequest right) =>
        string.Equals(left.InstrumentId, right.InstrumentId, StringComparison.Ordinal)
        && string.Equals(left.DataFeedAccountId, right.DataFeedAccountId, StringComparison.Ordinal)
        && string.Equals(left.DataFeedId, right.DataFeedId, StringComparison.Ordinal)
        && string.Equals(left.Symbol, right.Symbol, StringComparison.Ordinal)
        && string.Equals(left.DataResolution, right.DataResolution, StringComparison.Ordinal)
        && string.Equals(left.SourceResolution, right.SourceResolution, StringComparison.Ordinal)
        && string.Equals(left.CommissionModel, right.CommissionModel, StringComparison.Ordinal)
        && left.CommissionRate == right.CommissionRate
        && left.PipSize == right.PipSize
        && left.UnitsPerLot == right.UnitsPerLot
        && left.RoundPricesToTick == right.RoundPricesToTick
        && left.EnforceQuantityStep == right.EnforceQuantityStep
        && string.Equals(left.SlippageModel, right.SlippageModel, StringComparison.Ordinal)
        && left.SlippageValue == right.SlippageValue
        && left.EnableExtendedHours == right.EnableExtendedHours
        && left.MinimumPriceVariation == right.MinimumPriceVariation
        && string.Equals(left.SpreadModel, right.SpreadModel, StringComparison.Ordinal)
        && left.SpreadValue == right.SpreadValue
        && string.Equals(left.PortfolioReportingCurrency, right.PortfolioReportingCurrency, StringComparison.Ordinal)
        && left.StartingCash == right.StartingCash
        && string.Equals(left.AccountCurrency, right.AccountCurrency, StringComparison.Ordinal)
        && left.CommissionMinimum == right.CommissionMinimum
        && string.Equals(left.CommissionCurrency, right.CommissionCurrency, StringComparison.Ordinal)
        && left.Leverage == right.Leverage
        && string.Equals(left.AccountingMode, right.AccountingMode, StringComparison.Ordinal)
        && string.Equals(left.MarginLiquidationPolicy, right.MarginLiquidationPolicy, StringComparison.Ordinal)
        && left.EnforceMargin == right.EnforceMargin
        && left.MinimumQuantity == right.MinimumQuantity
        && left.MaximumQuantity == right.MaximumQuantity
        && left.QuantityStep == right.QuantityStep
        && string.Equals(left.TotalMarginCalculationMode, right.TotalMarginCalculationMode, StringComparison.Ordinal)
        && left.StopOutLevelPct == right.StopOutLevelPct
        && string.Equals(left.Period, right.Period, StringComparison.Ordinal)
        && left.StartDate == right.StartDate
        && left.EndDate == right.EndDate
        && string.Equals(left.QuantityUnit, right.QuantityUnit, StringComparison.Ordinal)
        && string.Equals(left.ProfitCurrency, right.ProfitCurrency, StringComparison.Ordinal)
        && string.Equals(left.SwapRatesPath, right.SwapRatesPath, StringComparison.Ordinal)
        && left.EnableSwaps == right.EnableSwaps
        && string.Equals(left.HistoricalAdjustmentMode, right.HistoricalAdjustmentMode, StringComparison.Ordinal)
        && string.Equals(left.DataMode, right.DataMode, StringComparison.Ordinal)
        && left.ContractMultiplier == right.ContractMultiplier
        && left.EnableTickCallbacks == right.EnableTickCallbacks;
}
