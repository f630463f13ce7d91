/*
 * Sizes an order so that the loss from entry to its protective stop matches a per-symbol risk
 * amount, converted into the risk currency. EstimateFixedRiskQuantity passes a known entry price
 * to TryCalculateFixedRiskQuantity. Without a price, the core routine asks TryGetQuote for one and
 * stores the resulting decision per symbol. The core routine derives the stop distance and the
 * per-unit risk, then divides the risk amount by that unit risk. It fits the result to the venue's
 * minimum, maximum and step, and widens it when a netting position is being reversed. Quotes are
 * taken live first, then from the per-symbol cache, then from a controlled replay source.
 */
using System.Collections.Concurrent;
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Engine.Portfolio;
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine.Execution;

public sealed partial class OrderManager : IOrderExecutionContext
{
    /// <summary>
    /// Returns only the fixed-risk quantity without building a decision record. Null means the
    /// order cannot or should not be sized this way at that price.
    /// </summary>
    public decimal? EstimateFixedRiskQuantity(Order order, decimal entryPrice)
    {
        ArgumentNullException.ThrowIfNull(order);
        // A non-positive price yields null instead of an exception, so callers can probe with
        // unknown prices.
        if (entryPrice <= 0)
            return null;
        if (IsFixedRiskSizingSuppressed(order))
            return null;
        if (!UsesFixedRiskSizing(order))
            return null;

        // The price passed here is never null, so the core routine skips quote lookup and leaves
        // recordDecision false.
        return TryCalculateFixedRiskQuantity(
            order,
            entryPrice,
            out var plannedOrder,
            out _)
            ? plannedOrder.Quantity
            : null;
    }

    private bool TryCalculateFixedRiskQuantity(
        Order order,
        decimal? entryPrice,
        out Order plannedOrder,
        out string failureReason)
    {
        plannedOrder = order;
        failureReason = string.Empty;
        // A symbol with no policy counts as success and leaves the planned order equal to the
        // input order.
        if (!cre.TryGetValue(order.Symbol, out var policy))
            return true;

        // Decisions are recorded only when the routine had to find its own quote, that is on the
        // real submission path, not on estimates.
        var recordDecision = !entryPrice.HasValue;
        var protection = order.EntryProtection;
        // Distances are aligned to the policy's price step before validation, so the planned order
        // carries the aligned protection.
        if (policy.ProtectionPriceStep is decimal protectionPriceStep)
            protection = protection?.AlignRelativeDistances(protectionPriceStep);

        // Sizing needs a real broker stop: a missing or non-positive stop, or a synthetic one, is
        // rejected.
        if (protection is null ||
            !(protection.StopLoss > 0) ||
            protection.Mode == EntryProtectionMode.Synthetic)
        {
            failureReason = "Fixed-risk sizing requires a positive broker stop price.";
            RecordRejectedFixedRiskDecision(order, policy, recordDecision, failureReason, null, null, null, null, null, null);
            return false;
        }

        RiskQuoteObservation? overriddenQuote = null;
        decimal resolvedEntryPrice;
        if (entryPrice.HasValue)
        {
            resolvedEntryPrice = entryPrice.Value;
        }
        else if (!TryGetQuote(order, false, out resolvedEntryPrice, out var quoteFailure, out overriddenQuote))
        {
            failureReason = quoteFailure;
            RecordRejectedFixedRiskDecision(order, policy, recordDecision, failureReason, null, null, null, null, null, null);
            return false;
        }

        decimal stopPrice;
        decimal entryDistance;
        // In Distance mode StopLoss is an offset from entry. For example, buying at 1.2000 with
        // distance 0.0050 puts the stop at 1.1950.
        if (protection.Mode == EntryProtectionMode.Distance)
        {
            entryDistance = protection.StopLoss.Value;
            stopPrice = order.Direction == OrderDirection.Buy
                ? resolvedEntryPrice - entryDistance
                : resolvedEntryPrice + entryDistance;
        }
        else
        {
            // Otherwise StopLoss is an absolute price and must lie below entry for a buy and above
            // entry for a sell.
            stopPrice = protection.StopLoss.Value;
            var stopOnProtectiveSide = order.Direction == OrderDirection.Buy
                ? stopPrice < resolvedEntryPrice
                : stopPrice > resolvedEntryPrice;
            if (!stopOnProtectiveSide)
            {
                failureReason = $"The fixed-risk stop {stopPrice:0.########} is on the wrong side of the entry price {resolvedEntryPrice:0.########}. Direction={order.Direction}";
                RecordRejectedFixedRiskDecision(order, policy, recordDecision, failureReason, resolvedEntryPrice, stopPrice, null, null, null, null);
                return false;
            }

            entryDistance = Math.Abs(resolvedEntryPrice - stopPrice);
        }

        if (entryDistance <= 0)
        {
            failureReason = "The fixed-risk stop is on the wrong side of or too close to the executable quote.";
            RecordRejectedFixedRiskDecision(order, policy, recordDecision, failureReason, resolvedEntryPrice, stopPrice, entryDistance, null, null, null);
            return false;
        }

        // The conversion is looked up at the current UTC time, and a missing or non-positive rate
        // aborts sizing.
        var conversion = policy.ResolveConversionQuote(DateTime.UtcNow);
        if (conversion == null || conversion.AccountCurrencyPerQuoteCurrency <= 0)
        {
            failureReason = $"No explicit approved conversion from {policy.QuoteCurrency} to {policy.RiskCurrency} is available.";
            RecordRejectedFixedRiskDecision(order, policy, recordDecision, failureReason, resolvedEntryPrice, stopPrice, entryDistance, null, null, null);
            return false;
        }

        // Loss per unit of quantity in the risk currency. For example, 0.0050 × 100000 × 1 = 500,
        // so a risk of 100 gives a raw quantity of 0.2.
        var riskUnit = entryDistance *
                       policy.ContractMultiplier *
                       conversion.AccountCurrencyPerQuoteCurrency;
        if (riskUnit <= 0)
        {
            failureReason = "The instrument risk unit is not positive after conversion and contract sizing.";
            RecordRejectedFixedRiskDecision(order, policy, recordDecision, failureReason, resolvedEntryPrice, stopPrice, entryDistance, conversion.AccountCurrencyPerQuoteCurrency, conversion.Source, null);
            return false;
        }

        var rawQuantity = policy.RiskAmount / riskUnit;
        var rule = GetVenueQuantityRule(order.Symbol);
        // A policy step replaces the venue rule only when it is coarser. In that case the minimum
        // is raised to at least one step and stepping is enforced.
        if (policy.QuantityStep is decimal policyStep && policyStep > 0 && policyStep > rule.Step)
        {
            rule = rule with
            {
                Step = policyStep,
                Minimum = Math.Max(rule.Minimum, policyStep),
                EnforceStep = true
            };
        }

        // Out-of-range quantities are clamped, not rejected. Clamping to the minimum means the
        // realised risk exceeds the requested amount.
        var belowMinimum = rawQuantity < rule.Minimum;
        var aboveMaximum = rawQuantity > rule.Maximum;
        decimal normalizedQuantity;
        if (belowMinimum)
        {
            normalizedQuantity = rule.Minimum;
        }
        else if (aboveMaximum)
        {
            normalizedQuantity = rule.Maximum;
        }
        else if (!rule.EnforceStep)
        {
            normalizedQuantity = rawQuantity;
        }
        else
        {
            // Steps are counted from the minimum, not from zero. With a minimum and step of 0.01,
            // a raw 0.238 gives 0.01 + 22 × 0.01 = 0.23.
            var roundedDown = rule.Minimum +
                              decimal.Truncate((rawQuantity - rule.Minimum) / rule.Step) *
                              rule.Step;
            if (policy.RoundDown)
            {
                normalizedQuantity = roundedDown;
            }
            else
            {
                // Rounding up is considered only when the next step stays within the maximum.
                var roundedUp = roundedDown + rule.Step <= rule.Maximum
                    ? roundedDown + rule.Step
                    : roundedDown;
                var roundedDownRiskGap = Math.Abs(policy.RiskAmount - roundedDown * riskUnit);
                // The candidate whose risk is nearer the requested amount wins, and ties go down.
                // With unit risk 420 and risk 100, 0.23 gives a gap of 3.4 and 0.24 a gap of 0.8,
                // so 0.24 is chosen.
                normalizedQuantity = Math.Abs(policy.RiskAmount - roundedUp * riskUnit) < roundedDownRiskGap
                    ? roundedUp
                    : roundedDown;
            }
        }

        if (normalizedQuantity <= 0)
        {
            failureReason = "The normalized fixed-risk quantity is not positive.";
            RecordRejectedFixedRiskDecision(order, policy, recordDecision, failureReason, resolvedEntryPrice, stopPrice, entryDistance, conversion.AccountCurrencyPerQuoteCurrency, conversion.Source, rawQuantity);
            return false;
        }

        // Only netting accounts look at the existing position; any other accounting mode treats it
        // as flat.
        var currentPositionQuantity = GetAccountingMode(order.Symbol) == PositionAccountingMode.Netting
            ? coz.GetPosition(order.Symbol).Quantity
            : 0m;
        var signedOrderQuantity = order.Direction == OrderDirection.Buy
            ? order.Quantity
            : -order.Quantity;
        // Reversal is judged from the order's requested quantity. For example, being long 2 with a
        // sell of 5 reverses the position, so 2 plus the sized quantity is executed to close
        // first.
        var reversesPosition = currentPositionQuantity != 0 &&
                               Math.Sign(currentPositionQuantity) != Math.Sign(signedOrderQuantity) &&
                               Math.Abs(signedOrderQuantity) > Math.Abs(currentPositionQuantity);
        var quantityToExecute = reversesPosition
            ? Math.Abs(currentPositionQuantity) + normalizedQuantity
            : normalizedQuantity;
        // Clamping bounded only the sized part, so the total including the closing quantity is
        // checked against the maximum again.
        if (quantityToExecute > rule.Maximum)
        {
            failureReason = $"Fixed-risk quantity {quantityToExecute:0.########} exceeds the venue maximum quantity {rule.Maximum:0.########}.";
            RecordRejectedFixedRiskDecision(order, policy, recordDecision, failureReason, resolvedEntryPrice, stopPrice, entryDistance, conversion.AccountCurrencyPerQuoteCurrency, conversion.Source, rawQuantity);
            return false;
        }

        // Estimated risk covers only the newly opened quantity, not the part that closes the
        // existing position.
        var estimatedRisk = normalizedQuantity * riskUnit;
        plannedOrder = order with { Quantity = quantityToExecute, EntryProtection = protection };
        if (!recordDecision)
            return true;

        // Each accepted decision replaces any earlier one for the symbol.
        crf[order.Symbol] = new FixedRiskSizingDecision
        {
            PolicyVersion = policy.Version,
            TimestampUtc = DateTime.UtcNow,
            Accepted = true,
            RequestedRiskAmount = policy.RiskAmount,
            RiskCurrency = policy.RiskCurrency,
            EntryPrice = resolvedEntryPrice,
            StopPrice = stopPrice,
            StopDistance = entryDistance,
            ConversionRate = conversion.AccountCurrencyPerQuoteCurrency,
            ConversionSource = conversion.Source,
            RawQuantity = rawQuantity,
            NormalizedQuantity = normalizedQuantity,
            EstimatedGrossRisk = estimatedRisk,
            OverriddenQuote = overriddenQuote,
            Reason = (overriddenQuote != null
                         ? string.Concat("Controlled replay quote age used ", DescribeRiskQuoteAge(overriddenQuote.Age), ". ")
                         : string.Empty) +
                     (belowMinimum
                         ? $"Fixed-risk stop is valid, but the requested risk of {policy.RiskCurrency} {policy.RiskAmount:0.########} is below the instrument minimum quantity."
                         : aboveMaximum
                             ? "Fixed-risk quantity exceeds the configured maximum and will be bounded by the venue/risk controls."
                             : estimatedRisk == policy.RiskAmount
                                 ? "Fixed-risk policy accepted."
                                 : policy.RoundDown
                                     ? "Fixed-risk quantity was normalized down to respect the venue quantity step."
                                     : estimatedRisk > policy.RiskAmount
                                         ? "Fixed-risk quantity was rounded up to the nearest venue quantity step."
                                         : "Fixed-risk quantity was rounded down to the nearest venue quantity step.")
        };
        return true;
    }

    private bool TryGetQuote(
        Order order,
        bool overrideQuote,
        out decimal executionPrice,
        out string failureReason,
        out RiskQuoteObservation? overriddenQuote)
    {
        executionPrice = 0;
        overriddenQuote = null;
        failureReason = string.Empty;
        switch (order.Type)
        {
            // For market orders with overrideQuote set, the live quote is used only if the order
            // was submitted recently.
            case OrderType.Market:
                if ((!overrideQuote || IsTickableRiskQuoteObservation(order.SubmittedTime)) &&
                    TryGetLiveQuote(order, out var bid, out var ask))
                {
                    // Buys price at the ask and sells at the bid, so the spread counts toward the
                    // stop distance.
                    executionPrice = order.Direction == OrderDirection.Buy ? ask : bid;
                }
                else if (crd.TryGetValue(order.Symbol, out var quote) &&
                         quote.Bid > 0 &&
                         quote.Ask > 0 &&
                         IsTickableRiskQuoteObservation(quote.Timestamp))
                {
                    executionPrice = order.Direction == OrderDirection.Buy ? quote.Ask : quote.Bid;
                }
                else if (!TryGetControlledReplayQuote(order, out executionPrice, out overriddenQuote))
                {
                    LogQuoteUnavailable(order);
                    failureReason = "No eligible execution quote is available.";
                    return false;
                }

                break;
            case OrderType.Limit:
                // A missing limit or stop price becomes 0 and is rejected by the positive-price
                // check below.
                executionPrice = order.LimitPrice.GetValueOrDefault();
                break;
            case OrderType.Stop:
                executionPrice = order.StopPrice.GetValueOrDefault();
                break;
            case OrderType.StopLimit:
                executionPrice = order.LimitPrice.GetValueOrDefault();
                break;
            default:
                failureReason = $"Order type {order.Type} is not supported for fixed-risk entry pricing.";
                return false;
        }

        if (executionPrice <= 0)
        {
            failureReason = "The resolved execution price is not positive.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// A quote is usable when it is at most 30 seconds old and no more than csh ahead of the
    /// current UTC time.
    /// </summary>
    private static bool IsTickableRiskQuoteObservation(DateTime timestampUtc)
    {
        var age = DateTime.UtcNow - timestampUtc;
        return age >= -csh &&
               age <= TimeSpan.FromSeconds(30);
    }
}
