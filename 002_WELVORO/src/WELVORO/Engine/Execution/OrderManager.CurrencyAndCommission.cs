/*
 * Converts per-symbol amounts between profit, commission, account and reporting currencies, and
 * prices order commissions in two phases. CalculateOrderQuote checks the order, evaluates the
 * symbol's commission schedule into buffers kept on its commission state, and returns a quote
 * stamped with a generation number. CommitOrderCommission then applies that quote's period basis
 * deltas and deferred liability. Because the buffers are reused per state, only the most recent
 * quote for a state can be committed. QuoteOrderCommission runs calculation, conversion to account
 * and reporting currency, and commit in that order.
 */
using System.IO;
using System.Linq;
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;

namespace WELVORO.Engine.Execution;

public sealed partial class OrderManager : IOrderExecutionContext
{
    /// <summary>
    /// Records a symbol's profit and commission currency routes; calling it again for the same
    /// symbol overwrites both routes.
    /// </summary>
    public void SetCurrencyEconomics(
        Symbol symbol,
        string profitCurrency,
        string commissionCurrency,
        bool isCurrencyConversionOnly)
    {
        ArgumentNullException.ThrowIfNull(symbol);

        // Whitespace-only currency codes are rejected as well as null or empty ones, so the
        // resolvers below never return a blank route.
        if (string.IsNullOrWhiteSpace(profitCurrency)
            || string.IsNullOrWhiteSpace(commissionCurrency))
        {
            throw new ArgumentException(
                "Profit and commission currencies cannot be empty.");
        }

        cqf[symbol] = profitCurrency;
        cqg[symbol] = commissionCurrency;

        // The symbol is only ever added to this set here; a later call with false does not remove
        // it.
        if (isCurrencyConversionOnly)
        {
            cqh.Add(symbol);
        }

        // Any currency-route change alters account conversion of open P/L.
        csj++;
    }

    /// <summary>
    /// Sets the reporting currency and the converter that ConvertAmount depends on for every
    /// cross-currency conversion; until this is called, only zero or same-currency amounts can be
    /// converted.
    /// </summary>
    public void ConfigureCurrencyConversion(
        string portfolioReportingCurrency,
        Func<string, string, decimal, DateTime, decimal> converter,
        Func<string, string, DateTime, NativeCurrencyConversionObservation> observationResolver)
    {
        if (string.IsNullOrWhiteSpace(portfolioReportingCurrency))
        {
            throw new ArgumentException(
                "Portfolio reporting currency cannot be empty.",
                nameof(portfolioReportingCurrency));
        }

        crv = portfolioReportingCurrency;
        crw = converter ?? throw new ArgumentNullException(nameof(converter));
        crx = observationResolver
            ?? throw new ArgumentNullException(nameof(observationResolver));
        csa = null;
    }

    /// <summary>
    /// Zero and same-currency amounts return before the converter is checked, so they never need
    /// one. Any other pair goes to the configured converter with the timestamp.
    /// </summary>
    private decimal ConvertAmount(
        string sourceCurrency,
        string targetCurrency,
        decimal amount,
        DateTime timestamp)
    {
        if (amount == 0m)
        {
            return 0m;
        }

        // The comparison is ordinal and case-sensitive, so "usd" and "USD" are treated as
        // different currencies and need the converter.
        if (string.Equals(sourceCurrency, targetCurrency, StringComparison.Ordinal))
        {
            return amount;
        }

        if (crw is null)
        {
            // Same currency is accepted without a converter. Cross-currency
            // conversion deliberately requires an explicit market projection.
            throw new InvalidOperationException(
                "No currency converter is configured for cross-currency conversion.");
        }

        return crw(
            sourceCurrency,
            targetCurrency,
            amount,
            timestamp);
    }

    /// <summary>
    /// With no route configured, the profit currency falls back to the account currency, so
    /// ConvertProfitToAccount returns the amount unchanged.
    /// </summary>
    private string ResolveProfitCurrency(Symbol symbol)
    {
        if (!cqf.TryGetValue(
                symbol,
                out var currency))
        {
            return B(symbol).Config.AccountCurrency;
        }

        return currency;
    }

    private string ResolveCommissionCurrency(Symbol symbol)
    {
        if (!cqg.TryGetValue(
                symbol,
                out var currency))
        {
            // Commission is assessed in the settlement account currency when
            // no dedicated commission currency route has been configured.
            return B(symbol).Config.AccountCurrency;
        }

        return currency;
    }


    public decimal ConvertProfitToAccount(
        Symbol symbol,
        decimal amount,
        DateTime timestamp)
    {
        var state = B(symbol);

        return ConvertAmount(
            ResolveProfitCurrency(symbol),
            state.Config.AccountCurrency,
            amount,
            timestamp);
    }

    /// <summary>
    /// The amount is negated before conversion and negated back after it. For example, a commission
    /// of 5 is passed to the converter as -5, and if the converter returns -4.5 the method returns
    /// 4.5.
    /// </summary>
    public decimal ConvertCommissionToAccount(
        Symbol symbol,
        decimal amount,
        DateTime timestamp)
    {
        var state = B(symbol);

        var convertedMagnitude = ConvertAmount(
            ResolveCommissionCurrency(symbol),
            state.Config.AccountCurrency,
            -amount,
            timestamp);

        return -convertedMagnitude;
    }

    public decimal ConvertAccountAmountToReporting(
        Symbol symbol,
        decimal amount,
        DateTime timestamp)
    {
        var state = B(symbol);

        var accountCurrency = state.Config.AccountCurrency;

        return ConvertAmount(
            accountCurrency,
            crv,
            amount,
            timestamp);
    }

    /// <summary>
    /// Uses the same negate, convert and negate-back pattern as commission conversion, here from
    /// account to reporting currency.
    /// </summary>
    private decimal ConvertAccountCostToReporting(
        Symbol symbol,
        decimal amount,
        DateTime timestamp)
    {
        return -ConvertAccountAmountToReporting(
            symbol,
            -amount,
            timestamp);
    }

    /// <summary>
    /// Validates the order, then evaluates every schedule component into arrays owned by the
    /// commission state. The quote keeps a reference to that state, so the buffers stay valid only
    /// until the next call for the same state.
    /// </summary>
    private r CalculateOrderQuote(
        Symbol symbol,
        decimal quantity,
        decimal price,
        bool isBuy,
        DateTime timestamp,
        long reservationId = 0,
        bool finalize = true,
        string orderSource = "welvoro")
    {
        if (!cpv.TryGetValue(symbol, out var state))
        {
            throw new InvalidOperationException(
                $"No commission state was registered for {symbol} before commission calculation.");
        }

        if (quantity <= 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(quantity));
        }

        if (price <= 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(price));
        }

        // Timestamps must be UTC before they are used for schedule effectiveness and period keys.
        if (timestamp.Kind != DateTimeKind.Utc)
        {
            throw new InvalidOperationException(
                "Commission timestamps must be expressed in UTC.");
        }

        if (reservationId > 0 && string.IsNullOrWhiteSpace(orderSource))
        {
            throw new InvalidDataException(
                "An order source is required for reserved order commissions.");
        }

        var schedule = state.Schedule;
        if (!schedule.IsEffectiveAt(timestamp))
        {
            throw new InvalidOperationException(
                $"Commission schedule version {schedule.Version} for {symbol} " +
                $"is not effective at {timestamp:O}.");
        }

        // The checked increment throws on overflow instead of wrapping, so the generation counter
        // never repeats a value.
        var generation = checked(state.QuoteGeneration + 1);
        // A schedule with no components still advances the generation, so an older quote for this
        // state can no longer be committed.
        if (state.Evaluator.ComponentCount == 0)
        {
            state.QuoteGeneration = generation;
            return new r(
                0m,
                0m,
                0,
                timestamp,
                state,
                null,
                0m,
                finalize,
                generation);
        }

        var instrument = H(symbol);
        // A quantity not given in lots is scaled to lots. For example, 250000 units with 100000
        // units per lot gives 2.5 lots.
        var volumeLots = instrument.QuantityUnit != OrderQuantityUnit.Lots
            ? quantity / instrument.UnitsPerLot
            : quantity;
        // Margin computed at a leverage of 1 is used as the notional. It is then moved from the
        // profit currency into the commission currency.
        var requiredMargin = NativeEngine.CalculateRequiredMargin(
            quantity,
            price,
            GetContractSize(symbol),
            1m);
        var notional = ConvertAmount(
            ResolveProfitCurrency(symbol),
            ResolveCommissionCurrency(symbol),
            requiredMargin,
            timestamp);

        var periodKey = A(state, timestamp);
        // The prior-basis buffer is cleared on every call. It is filled only for a nonzero period
        // key, and a period with no stored entry reads as 0.
        Array.Clear(state.PriorBasis);
        if (periodKey != 0)
        {
            for (var index = 0; index < state.PriorBasis.Length; index++)
            {
                state.PriorBasis[index] = cpw.GetValueOrDefault(
                    new n(state.GroupKey, index, periodKey));
            }
        }

        state.Evaluator.CalculateComponents(
            quantity,
            volumeLots,
            notional,
            isBuy,
            state.PriorBasis,
            state.BasisDeltas,
            state.RawComponentAmounts,
            state.FillAssessedAmounts);

        var lifecycle = schedule.OrderAssessmentLifecycle;
        var orderPeriodKey = lifecycle switch
        {
            CommissionOrderAssessmentLifecycle.OpenOnly => 0,
            CommissionOrderAssessmentLifecycle.CalendarDay => a(state, timestamp),
            _ => throw new InvalidOperationException(
                "Unsupported commission order assessment lifecycle."),
        };
        // An order key exists only for reserved orders. Without a reservation there is no earlier
        // cumulative order state to build on.
        O? orderKey = reservationId > 0
            ? new O(
                state.GroupKey,
                orderSource,
                reservationId,
                orderPeriodKey)
            : null;
        cpx.TryGetValue(orderKey.GetValueOrDefault(), out var existing);
        // Cumulative notional adds this fill to what the order has already used. For example, 1000
        // before plus 500 now gives 1500.
        var cumulativeNotional = (existing is not null ? existing.Notional : 0m)
            + notional;

        var assessedAmount = 0m;
        for (var index = 0; index < state.Evaluator.ComponentCount; index++)
        {
            var component = schedule.Components[index];
            decimal incrementalAmount;
            // Transaction-scoped components charge the fill amount directly and add nothing to the
            // cumulative order arrays.
            if (component.AssessmentScope == CommissionAssessmentScope.Transaction)
            {
                incrementalAmount = state.FillAssessedAmounts[index];
                state.NextOrderRawAmounts[index] = 0m;
                state.NextOrderAssessedAmounts[index] = 0m;
            }
            else
            {
                if (reservationId <= 0 && !finalize)
                {
                    throw new InvalidOperationException(
                        $"Order-scoped commission for {symbol} requires a " +
                        "reservation or a finalized quote.");
                }

                var rawAmount = state.RawComponentAmounts[index];
                // A per-order charge that already exists for this order key is not raised again,
                // and its basis delta is zeroed so the commit does not count it twice.
                if (component.Basis == CommissionBasis.PerOrder
                    && existing is not null)
                {
                    rawAmount = 0m;
                    state.BasisDeltas[index] = 0m;
                }

                var rawTotal = (existing is not null
                    ? existing.RawAmounts[index] : 0m) + rawAmount;
                var priorAssessed = existing is not null
                    ? existing.AssessedAmounts[index] : 0m;
                // The native call assesses the cumulative raw amount against the minimum, maximum,
                // percent-of-notional cap and rounding rule. Only the incremental amount it
                // reports is charged for this fill.
                var assessment = NativeEngine.AssessCommissionCumulative(
                    rawTotal,
                    cumulativeNotional,
                    component.Minimum,
                    component.Maximum,
                    component.MaximumPercentNotional,
                    component.Rounding,
                    component.RoundingIncrement,
                    priorAssessed);

                state.NextOrderRawAmounts[index] = rawTotal;
                state.NextOrderAssessedAmounts[index] = assessment.CumulativeAmount;
                incrementalAmount = assessment.IncrementalAmount;
            }

            state.ScopedAmounts[index] = incrementalAmount;
            assessedAmount += incrementalAmount;
        }

        // Immediate settlement charges the amount now, while period-end accumulation turns it into
        // a deferred liability. Any other mode leaves both at 0.
        var settlementMode = schedule.SettlementMode;
        var sourceCommission = settlementMode == CommissionSettlementMode.Immediate
            ? assessedAmount
            : 0m;
        var deferredLiability = settlementMode
            == CommissionSettlementMode.AccumulationPeriodEnd
            ? assessedAmount
            : 0m;

        var quote = new r(
            sourceCommission,
            deferredLiability,
            periodKey,
            timestamp,
            state,
            orderKey,
            cumulativeNotional,
            finalize,
            generation);
        state.QuoteGeneration = generation;
        return quote;
    }

    /// <summary>
    /// Applies a quote's side effects. It must receive the latest quote for its state, because the
    /// basis deltas are read from the shared buffers and not from the quote.
    /// </summary>
    private void CommitOrderCommission(
        Symbol symbol,
        r quote)
    {
        var state = quote.State;
        // A mismatch means a later CalculateOrderQuote call has overwritten the buffers this quote
        // depends on.
        if (state.QuoteGeneration != quote.Generation)
        {
            throw new InvalidOperationException(
                $"Commission quote for {symbol} no longer belongs to the " +
                "current state. Commit the most recent commission quote.");
        }

        // Basis deltas are added to the per-group, per-component, per-period totals that later
        // quotes read as their prior basis. Period key 0 skips this step.
        if (quote.PeriodKey != 0)
        {
            for (var index = 0; index < state.BasisDeltas.Length; index++)
            {
                var basisDelta = state.BasisDeltas[index];
                if (basisDelta == 0m)
                {
                    continue;
                }

                var key = new n(state.GroupKey, index, quote.PeriodKey);
                cpw[key] = cpw.GetValueOrDefault(key) + basisDelta;
            }
        }

        if (quote.OrderKey is O orderKey
            && !quote.FinalizeOrder
            && state.Schedule.Components.Any(component => component.AssessmentScope
                != CommissionAssessmentScope.Transaction)
            && cpx.TryGetValue(orderKey, out var existing))
        {
            // For non-finalized reserved orders with order-scoped components, the stored order
            // arrays must match the current component count, or the commit throws.
            if (existing.RawAmounts.Length != state.Evaluator.ComponentCount
                || existing.AssessedAmounts.Length
                != state.Evaluator.ComponentCount)
            {
                throw new InvalidDataException(
                    $"Cannot commit commission state for {symbol} because the " +
                    "existing order component array no longer matches the " +
                    "current schedule component count.");
            }
        }

        if (quote.DeferredLiability == 0m)
        {
            return;
        }

        var accountId = B(symbol).Config.Id;
        var liabilityKey = new o(accountId, state.GroupKey, quote.PeriodKey);
        // If a liability already exists for this account, group and period, the deferred amount is
        // added to it.
        if (cpz.TryGetValue(liabilityKey, out var liability))
        {
            liability.RawLiability += quote.DeferredLiability;
            return;
        }

        B(state, quote.FillTime);
    }

    /// <summary>
    /// Calculates the quote, converts it to account currency and then to reporting currency, and
    /// commits it. Because commit comes last, a failed conversion leaves period basis and
    /// liabilities untouched, although the generation has already advanced.
    /// </summary>
    private S QuoteOrderCommission(
        Symbol symbol,
        decimal quantity,
        decimal price,
        bool isBuy,
        DateTime timestamp,
        long reservationId = 0,
        bool finalize = true,
        string orderSource = "welvoro")
    {
        var quote = CalculateOrderQuote(
            symbol,
            quantity,
            price,
            isBuy,
            timestamp,
            reservationId,
            finalize,
            orderSource);
        var accountCommission = ConvertCommissionToAccount(
            symbol,
            quote.SourceAmount,
            timestamp);
        var reportingCommission = ConvertAccountCostToReporting(
            symbol,
            accountCommission,
            timestamp);
        CommitOrderCommission(symbol, quote);
        return new S(quote, accountCommission, reportingCommission);
    }
}
