/*
 * Runs each new order through a fixed sequence of checks in SubmitOrder, rejecting at the first
 * failure, then snapshots it as submitted, stores and announces it, and may fill it at once. Each
 * pre-submission rejection after the warm-up check follows one pattern: build the rejected copy,
 * pass it to C, raise a Rejected OrderEvent and return it. Strategy orders that open exposure can
 * first be resized by a per-symbol fixed margin or fixed currency risk policy, with quantities
 * snapped to the symbol's minimum, maximum and step. Closes detected at submission are recorded by
 * symbol and by broker position id with a date in cqx and cqy, and WasHedgePositionClosedToday
 * reads cqy back against the date of cru.
 */
using System;

namespace WELVORO.Engine.Execution
{
    public sealed partial class OrderManager : IOrderExecutionContext
    {
        /// <summary>
        /// True if <c>positionId</c> (the broker position used by a
        /// hedge order) was recorded as closed on the same UTC date as the engine's current clock.
        /// </summary>
        public Boolean WasHedgePositionClosedToday(Int64 positionId)
        {
            // Zero and negative ids throw instead of returning false. The lookup pairs the id with
            // the calendar date of cru, so a close recorded on an earlier date gives false.
            if (positionId <= 0) throw new ArgumentOutOfRangeException(nameof(positionId), positionId, "Position id must be positive.");
            return cqy.Contains((positionId, cru.Date));
        }

        /// <summary>
        /// Records that the symbol (and, when given, the broker position) was closed on the given date.
        /// No-op while <c>coo</c> is set.
        /// </summary>
        private void RecordPositionClose(Core.Models.Symbol symbol, DateTime date, Int64? positionId = null)
        {
            if (coo.HasValue) return;
            // Callers pass a date with no time part, as SubmitOrder does with SubmittedTime.Date,
            // so that lookups by cru.Date can match.
            cqx.Add((symbol, date));
            if (positionId.HasValue)
                cqy.Add((positionId.Value, date));
        }

        /// <summary>
        /// Centralized order submit pipeline. All new orders (queued, manual, hedge)
        /// should go through this method.
        /// </summary>
        public Core.Models.Order SubmitOrder(Core.Models.Order order)
        {
            // ── Reject orders with invalid fields before they touch the pipeline ──
            Core.Models.OrderLifecycleValidator.Validate(order);

            // Block new orders during warm-up period
            if (IsWarmingUp?.Invoke() ?? false)
            {
                // This rejection returns the rejected copy directly, without the C call or
                // Rejected event that the later checks make.
                return order.Reject(
                    "System is in warm-up period. New orders are blocked.",
                    order.SubmittedTime);
            }

            // Because this runs after the warm-up check, an order with no id is rejected during
            // warm-up rather than throwing.
            if (order.Id <= 0)
                throw new InvalidOperationException("Order id must be assigned before submission.");

            // Only a New order whose id is already in cph is renumbered. When csq held the old id
            // it is moved to the new one so the two stay paired, and the with copy keeps every
            // other field.
            if (order.Status == Core.Models.OrderStatus.New && cph.Contains(order.Id))
            {
                Int64 assignedId = GetAvailableOrderId(order.Id);
                if (csq > 0 && csq == order.Id)
                    csq = assignedId;
                order = order with { Id = assignedId };
            }

            this.a(order.Symbol);

            // Symbols in cqh reject every order, whatever its direction or intent.
            if (cqh.Contains(order.Symbol))
            {
                Core.Models.Order blocked = order.Reject("Trading is blocked for this symbol.", order.SubmittedTime);
                C(blocked);
                this.A(new Core.Events.OrderEvent(blocked, Core.Models.OrderStatus.Rejected));
                return blocked;
            }

            // With crr set, an order for which A returns true is rejected with crs when that is
            // not null, otherwise with the default text. Orders for which A returns false pass.
            if (crr && this.A(order, default(Decimal?)))
            {
                Core.Models.Order halted = order.Reject(
                    crs ?? "Trading is halted. Only orders that reduce exposure are accepted.",
                    order.SubmittedTime);
                C(halted);
                this.A(new Core.Events.OrderEvent(halted, Core.Models.OrderStatus.Rejected));
                return halted;
            }

            // The two sizing policies are exclusive: when a symbol has both a crg and a cre entry,
            // only fixed margin sizing runs. TryApplyFixedMarginSizing sets its out value to the
            // input before any failure, so a rejected copy keeps the original quantity.
            if (UsesFixedMarginPolicy(order))
            {
                if (!TryApplyFixedMarginSizing(order, out order, out String? marginSizingError))
                {
                    Core.Models.Order rejected = order.Reject("Order Validation Failed: " + marginSizingError, order.SubmittedTime);
                    C(rejected);
                    this.A(new Core.Events.OrderEvent(rejected, Core.Models.OrderStatus.Rejected));
                    return rejected;
                }
            }
            else if (UsesFixedCurrencyRiskPolicy(order))
            {
                if (!TryApplyFixedCurrencyRiskSizing(order, out order, out String? riskSizingError))
                {
                    Core.Models.Order rejected = order.Reject("Order Validation Failed: " + riskSizingError, order.SubmittedTime);
                    C(rejected);
                    this.A(new Core.Events.OrderEvent(rejected, Core.Models.OrderStatus.Rejected));
                    return rejected;
                }
            }

            // The size check uses the quantity that sizing may have replaced above. A failure
            // rejects only when b yields no value for the order.
            if (!ValidateOrderSize(order.Symbol, order.Quantity, out String? sizeError))
            {
                Int64? sizeOverride = this.b(order);
                if (!sizeOverride.HasValue)
                {
                    Core.Models.Order rejected = order.Reject("Order Validation Failed: " + sizeError, order.SubmittedTime);
                    C(rejected);
                    this.A(new Core.Events.OrderEvent(rejected, Core.Models.OrderStatus.Rejected));
                    return rejected;
                }
            }

            // B decides whether the hedge check runs, and its error text becomes the rejection
            // reason unchanged.
            if (B(order) && !this.A(order, out Core.Models.HedgePosition _, out String? hedgeError))
            {
                Core.Models.Order rejected = order.Reject(hedgeError, order.SubmittedTime);
                C(rejected);
                this.A(new Core.Events.OrderEvent(rejected, Core.Models.OrderStatus.Rejected));
                return rejected;
            }

            // Symbols in hedging mode skip this check, so a Close order there is never tested with
            // A here.
            if (order.Intent == Core.Models.OrderIntent.Close
                && GetAccountingMode(order.Symbol) != Core.Models.PositionAccountingMode.Hedging
                && this.A(order, default(Decimal?)))
            {
                Core.Models.Order rejected = order.Reject("Close order would open or increase a position.", order.SubmittedTime);
                C(rejected);
                this.A(new Core.Events.OrderEvent(rejected, Core.Models.OrderStatus.Rejected));
                return rejected;
            }

            if (!this.a(order, order.SubmittedTime, out String? submitError))
            {
                Core.Models.Order rejected = order.Reject(submitError, order.SubmittedTime);
                C(rejected);
                this.A(new Core.Events.OrderEvent(rejected, Core.Models.OrderStatus.Rejected));
                return rejected;
            }

            // Only Market orders reach HistoricalEventMarketOrderValidator, and only a non-null
            // string rejects; when the delegate is unset every order passes.
            if (order.Type == Core.Models.OrderType.Market)
            {
                String? historicalError = HistoricalEventMarketOrderValidator?.Invoke(order);
                if (historicalError != null)
                {
                    Core.Models.Order rejected = order.Reject(historicalError, order.SubmittedTime);
                    C(rejected);
                    this.A(new Core.Events.OrderEvent(rejected, Core.Models.OrderStatus.Rejected));
                    return rejected;
                }
            }

            // E may return a different order, and the A check and every step after it use that
            // returned order.
            order = E(order);
            if (!this.A(order, out String? orderError))
            {
                Core.Models.Order rejected = order.Reject(orderError, order.SubmittedTime);
                C(rejected);
                this.A(new Core.Events.OrderEvent(rejected, Core.Models.OrderStatus.Rejected));
                return rejected;
            }

            // closesPosition is true for any order B accepts, and in netting mode for any order
            // opposite a held position, even a smaller one: long 5 and a sell of 2 counts. The
            // close is recorded at submission, before any fill, under the submission date.
            Portfolio.Position position = coz.GetPosition(order.Symbol);
            Boolean closesPosition = B(order)
                || (GetAccountingMode(order.Symbol) == Core.Models.PositionAccountingMode.Netting
                    && !position.IsFlat
                    && ((position.IsLong && !order.IsBuy) || (position.IsShort && order.IsBuy)));
            if (closesPosition)
                RecordPositionClose(order.Symbol, order.SubmittedTime.Date, order.TargetPositionId);

            // Create submission-time snapshot for broker submit (AFTER all validation passes)
            Core.Models.Order submitted = order.Submit();
            c(submitted);
            C(submitted);
            e(submitted);
            this.A(new Core.Events.OrderEvent(submitted, Core.Models.OrderStatus.New));

            // While HistoricalEventMarketOrderValidator is set, or b reports true for the symbol,
            // the order is returned unfilled here; the fill steps below run only otherwise.
            if (HistoricalEventMarketOrderValidator != null || this.b(submitted.Symbol))
                return submitted;

            // A StopLimit order whose trigger price a can resolve, and for which the two-argument
            // a then returns true, is replaced by the result of a before the fill attempt.
            if (submitted.Type == Core.Models.OrderType.StopLimit
                && this.a(submitted, out Decimal triggerPrice)
                && a(submitted, triggerPrice))
            {
                submitted = this.a(submitted, submitted.SubmittedTime);
            }

            // When A finds no fill price, the order stays as submitted and is returned.
            if (!this.A(submitted, out Decimal fillPrice))
                return submitted;

            // Fill and margin failures go through the three-argument A rather than C. The entry
            // found through cpg and cpf for this id is returned instead of the local snapshot, so
            // the caller sees the state after that call.
            if (!this.A(submitted, submitted.SubmittedTime, out String? fillError))
            {
                this.A(submitted, fillError, submitted.SubmittedTime);
                return cpf[cpg[submitted.Id]];
            }

            // The margin check runs only for symbols where D returns true, and it uses the fill
            // price found above.
            if (D(submitted.Symbol) && !HasSufficientMargin(submitted, fillPrice, out String? marginRejectMsg))
            {
                this.A(submitted, marginRejectMsg, submitted.SubmittedTime);
                return cpf[cpg[submitted.Id]];
            }

            // After B fills at fillPrice, the stored entry is returned, as in the failure paths.
            this.B(submitted, fillPrice, submitted.SubmittedTime);
            return cpf[cpg[submitted.Id]];
        }

        private Boolean UsesFixedMarginPolicy(Core.Models.Order order)
        {
            // All four conditions must hold. The crg lookup comes last, so A runs for every
            // Strategy Open order even when no policy exists.
            return order.SubmissionSource == Core.Models.OrderSubmissionSource.Strategy
                && order.Intent == Core.Models.OrderIntent.Open
                && this.A(order, default(Decimal?))
                && crg.ContainsKey(order.Symbol);
        }

        private Boolean TryApplyFixedMarginSizing(Core.Models.Order order, out Core.Models.Order sized, out String error)
        {
            sized = order;
            error = String.Empty;
            // A symbol with no policy returns success with the order unchanged; SubmitOrder calls
            // this only after UsesFixedMarginPolicy has found the entry.
            if (!crg.TryGetValue(order.Symbol, out FixedMarginPolicy? policy))
                return true;

            // The margin per unit can depend on direction and cru. A null or non-positive value
            // fails, since dividing by it gives no usable quantity.
            Decimal? marginPerQuantity = policy.ResolveMarginPerQuantity(order.Direction, cru);
            if (!marginPerQuantity.HasValue || marginPerQuantity.Value <= 0m)
            {
                error = "No positive margin per quantity is available for fixed margin sizing.";
                A(false, error, null, null, null, order, policy);
                return false;
            }

            OrderManager.uu constraints = H(order.Symbol);
            // Example: MarginAmount 1000 at 250 per unit gives a raw quantity of 4, which snapping
            // keeps at 4 when the minimum is 1, the maximum 100 and the step 1.
            Decimal rawQuantity = policy.MarginAmount / marginPerQuantity.Value;
            Decimal quantity = SnapToQuantityConstraints(rawQuantity, constraints);
            // Snapping never returns less than the minimum, so this fires only when the symbol's
            // minimum is zero or below.
            if (quantity <= 0m)
            {
                error = "Fixed margin sizing produced a non-positive quantity.";
                A(false, error, marginPerQuantity, rawQuantity, null, order, policy);
                return false;
            }

            // Only netting mode counts the held position; in other modes reversal is never
            // detected and the sized quantity is used as is.
            Decimal heldQuantity = GetAccountingMode(order.Symbol) == Core.Models.PositionAccountingMode.Netting
                ? coz.GetPosition(order.Symbol).Quantity
                : 0m;
            // Reversal is judged from the order's original quantity, not the sized one. Example:
            // held +3 and a sell of 5 reverses, so with a sized quantity of 2 the target becomes 3
            // + 2 = 5, closing the 3 held and opening 2.
            Decimal signedQuantity = order.Direction == Core.Models.OrderDirection.Buy ? order.Quantity : -order.Quantity;
            Boolean reversesPosition = heldQuantity != 0m
                && Math.Sign(heldQuantity) != Math.Sign(signedQuantity)
                && Math.Abs(signedQuantity) > Math.Abs(heldQuantity);
            Decimal targetQuantity = reversesPosition ? Math.Abs(heldQuantity) + quantity : quantity;

            // Snapping already caps quantity at the maximum, so this fails only when adding the
            // held quantity on reversal pushes the target past it.
            if (targetQuantity > constraints.Maximum)
            {
                error = $"Fixed margin sizing produced quantity {targetQuantity.ToString("0.########")} above the maximum {constraints.Maximum.ToString("0.########")}.";
                A(false, error, marginPerQuantity, rawQuantity, quantity, order, policy);
                return false;
            }

            sized = order with { Quantity = targetQuantity };
            // The note is chosen from the unsnapped raw quantity, so it reports a hit on the
            // minimum or maximum bound, not step rounding.
            String note = rawQuantity < constraints.Minimum
                ? $"Fixed margin {policy.MarginCurrency} {policy.MarginAmount.ToString("0.########")} is below the minimum order size; the minimum is used."
                : rawQuantity > constraints.Maximum
                    ? "Fixed margin sizing was capped at the maximum order size."
                    : "Fixed margin sizing applied.";
            A(true, note, marginPerQuantity, rawQuantity, quantity, order, policy);
            return true;
        }

        internal static Decimal SnapToQuantityConstraints(Decimal quantity, OrderManager.uu constraints)
        {
            // Values at or past a bound clamp to it before any step rounding, so with Minimum not
            // above Maximum the result stays between the two.
            if (quantity <= constraints.Minimum) return constraints.Minimum;
            if (quantity >= constraints.Maximum) return constraints.Maximum;
            // A disabled or non-positive step returns the clamped value unchanged, which also
            // keeps the division below from using zero.
            if (!constraints.EnforceStep || constraints.Step <= 0m) return quantity;

            // The grid starts at Minimum, not zero. Example: Minimum 1, Step 0.5 and quantity 2.3
            // give lower 1 + 2 × 0.5 = 2.0 and upper 2.5; 2.5 is 0.2 away against 0.3, so 2.5 is
            // returned.
            Decimal lower = constraints.Minimum + Decimal.Truncate((quantity - constraints.Minimum) / constraints.Step) * constraints.Step;
            // Capping upper at Maximum lets a quantity near the top snap to Maximum even when
            // Maximum is off the grid.
            Decimal upper = Math.Min(lower + constraints.Step, constraints.Maximum);
            // The strict comparison sends an exact midpoint to lower.
            return upper - quantity < quantity - lower ? upper : lower;
        }

        private Boolean UsesFixedCurrencyRiskPolicy(Core.Models.Order order)
        {
            // These are the same gates as the fixed margin check, except that the policy lookup
            // uses cre.
            return order.SubmissionSource == Core.Models.OrderSubmissionSource.Strategy
                && order.Intent == Core.Models.OrderIntent.Open
                && this.A(order, default(Decimal?))
                && cre.ContainsKey(order.Symbol);
        }

        private Boolean TryApplyFixedCurrencyRiskSizing(Core.Models.Order order, out Core.Models.Order sized, out String error)
        {
            // Delegates to an A overload with a null decimal argument and passes both out values
            // straight through.
            return this.A(order, default(Decimal?), out sized, out error);
        }
    }
}
