/*
 * Splits a position close across its entry fills and plans the stop and take-profit orders that
 * protect what stays open. Entries are taken oldest first: non-positive creation ticks sort last,
 * and ties break on entry id. An entry's free quantity is its fill minus its own protection fills
 * and what is already closed. AllocateClose builds the close request, and BuildProtectionOrders
 * then combines that request with the quantities actually closed to produce close and protection
 * records. BuildProtectionPlan separately decides, per entry, whether existing child orders are
 * kept, patched in place, or cancelled and replaced by an exit plan. No state is kept between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Orders
{
    internal static class OrderAllocator
    {
        /// <summary>
        /// Returns the smaller of the open-quantity cap and the position's still-open quantity; a
        /// null openQuantity falls back to the entries' summed available quantity. Example:
        /// position 100, closed 30, openQuantity 50 gives cap 50 and open 70, so the result is 50.
        /// Negative openQuantity or closedQuantity are clamped to zero first.
        /// </summary>
        public static decimal CapByOpenQuantity(decimal positionQuantity, decimal closedQuantity, decimal? openQuantity, IReadOnlyList<EntryFillState> entries)
        {
            decimal available = entries.Sum(GetAvailableQuantity);
            decimal cap = openQuantity.HasValue ? Math.Max(decimal.Zero, openQuantity.Value) : available;
            decimal open = Math.Max(decimal.Zero, positionQuantity - Math.Max(decimal.Zero, closedQuantity));
            return Math.Min(cap, open);
        }

        public static decimal GetAvailableQuantity(EntryFillState entry)
        {
            // Clamped at zero, so an overdrawn entry contributes nothing: filled 10, protection 4,
            // closed 8 gives 0 rather than -2.
            return Math.Max(decimal.Zero, entry.FilledQuantity - entry.OwnProtectionFilledQuantity - entry.AlreadyClosedQuantity);
        }

        public static CloseFillState[] BuildCloseAllocations(IReadOnlyList<EntryFillState> entries, decimal closeQuantity)
        {
            // A negative close is treated as zero, which yields no allocations.
            decimal left = Math.Max(decimal.Zero, closeQuantity);
            var allocations = new List<CloseFillState>(entries.Count);
            // Ordering is deterministic: oldest CreatedTicks first, zero or negative ticks last as
            // long.MaxValue, then EntryOrderId. Example: available 5 and 8 with a close of 10
            // takes all 5, then 5 of the 8 as a partial close.
            foreach (var entry in entries
                .OrderBy(e => e.CreatedTicks <= 0L ? long.MaxValue : e.CreatedTicks)
                .ThenBy(e => e.EntryOrderId))
            {
                decimal available = GetAvailableQuantity(entry);
                decimal take = Math.Min(available, left);
                // Entries with nothing available, or reached after the close is used up, get no
                // allocation, so the result can be shorter than entries.
                if (take > decimal.Zero)
                {
                    left -= take;
                    // RemainingBeforeClose holds the entry's available quantity, and the
                    // full-close flag is set when the take consumed all of it.
                    allocations.Add(new CloseFillState(entry.EntryOrderId, available, take, take >= available));
                }
            }

            return allocations.ToArray();
        }

        /// <summary>
        /// Works in stages: it computes available quantity and the cap, and reduces the requested
        /// close by quantity reserved for own protection. It then allocates oldest first and turns
        /// every active child of an allocated entry into cancel groups. Finally, it plans a
        /// protection for each partially closed entry's remainder. All early exits return empty
        /// arrays.
        /// </summary>
        public static PositionCloseRequest AllocateClose(IReadOnlyList<EntryFillState> entries, decimal closeQuantity, IReadOnlyList<BrokerOrder> orders, decimal positionQuantity, decimal closedQuantity, decimal? openQuantity, bool trackOutsideShrink)
        {
            decimal available = entries.Sum(GetAvailableQuantity);
            decimal ownProtected = entries.Sum(e => Math.Max(decimal.Zero, e.OwnProtectionFilledQuantity));
            decimal cap = CapByOpenQuantity(positionQuantity, closedQuantity, openQuantity, entries);
            // The part of the available quantity that the cap says is no longer open. Example:
            // available 80 and cap 50 give 30. It is reported and subtracted from remainders only
            // when trackOutsideShrink is set.
            decimal outsideShrink = Math.Max(decimal.Zero, available - cap);

            if (available <= decimal.Zero)
            {
                return new PositionCloseRequest(true, decimal.Zero, Array.Empty<CloseFillState>(), Array.Empty<CancelGroup>(), Array.Empty<ProtectionOrder>(), Array.Empty<string>(), decimal.Zero);
            }

            // When openQuantity exceeds available quantity, up to the own-protected quantity is
            // held back from the close. Example: available 40, openQuantity 50, ownProtected 6
            // gives reserved 6, so a close of 20 becomes 14.
            decimal reserved = openQuantity.HasValue && openQuantity.Value > available
                ? Math.Min(ownProtected, openQuantity.Value - available)
                : decimal.Zero;
            decimal toClose = Math.Max(decimal.Zero, closeQuantity - reserved);
            if (toClose <= decimal.Zero)
            {
                return new PositionCloseRequest(true, decimal.Zero, Array.Empty<CloseFillState>(), Array.Empty<CancelGroup>(), Array.Empty<ProtectionOrder>(), Array.Empty<string>(), decimal.Zero);
            }

            // Reached only with a positive toClose. An explicit zero or negative openQuantity
            // returns false with no allocations, but still carries the tracked outside shrink.
            if (openQuantity.HasValue && openQuantity.GetValueOrDefault() <= decimal.Zero)
            {
                return new PositionCloseRequest(false, decimal.Zero, Array.Empty<CloseFillState>(), Array.Empty<CancelGroup>(), Array.Empty<ProtectionOrder>(), Array.Empty<string>(), trackOutsideShrink ? outsideShrink : decimal.Zero);
            }

            CloseFillState[] allocations = BuildCloseAllocations(entries, toClose);
            // totalClose can fall short of toClose when the entries run out of available quantity.
            decimal totalClose = allocations.Sum(a => a.CloseQuantity);
            if (totalClose <= decimal.Zero)
            {
                return new PositionCloseRequest(true, decimal.Zero, Array.Empty<CloseFillState>(), Array.Empty<CancelGroup>(), Array.Empty<ProtectionOrder>(), Array.Empty<string>(), decimal.Zero);
            }

            HashSet<long> entryIds = allocations.Select(a => a.EntryOrderId).ToHashSet();
            // Keeps only children tied to an allocated entry with a positive id and unfilled
            // quantity. These are cancelled for full and partial closes alike.
            BrokerOrder[] activeOrders = orders
                .Where(o => o.EntryOrderId.HasValue
                    && o.EntryOrderId.GetValueOrDefault() > 0L
                    && entryIds.Contains(o.EntryOrderId.Value)
                    && o.RemainingQuantity > decimal.Zero)
                .ToArray();
            CancelGroup[] legsToCancel = GroupByLegs(activeOrders);
            var protections = new List<ProtectionOrder>();
            var messages = new List<string>();
            decimal shrinkLeft = trackOutsideShrink ? outsideShrink : decimal.Zero;

            foreach (var allocation in allocations)
            {
                // A fully closed entry has nothing left to protect.
                if (allocation.IsFullClose)
                {
                    continue;
                }

                BrokerOrder[] entryOrders = activeOrders.Where(o => o.EntryOrderId == allocation.EntryOrderId).ToArray();
                if (entryOrders.Length == 0)
                {
                    continue;
                }

                // Outside shrink is drawn from partial entries in allocation order until it is
                // used up. Example: remaining 6 with shrinkLeft 4 protects 2 and leaves shrinkLeft
                // at 0.
                decimal remaining = allocation.RemainingBeforeClose - allocation.CloseQuantity;
                if (shrinkLeft > decimal.Zero)
                {
                    decimal shrink = Math.Min(remaining, shrinkLeft);
                    remaining -= shrink;
                    shrinkLeft -= shrink;
                }

                if (remaining <= decimal.Zero)
                {
                    continue;
                }

                BrokerOrder[] customOrders = entryOrders.Where(o => !o.IsStandard).ToArray();
                // Only the first priced standard stop and the first priced standard limit are
                // reused for the new protection.
                BrokerOrder stopOrder = entryOrders.FirstOrDefault(o => o.IsStandard && o.IsStop && o.StopPrice.HasValue);
                BrokerOrder limitOrder = entryOrders.FirstOrDefault(o => o.IsStandard && !o.IsStop && o.LimitPrice.HasValue);

                // An entry with non-standard children gets a message and a protection flagged as
                // custom, even without any reusable price. An entry with neither custom children
                // nor a priced standard leg gets no protection.
                if (customOrders.Length != 0)
                {
                    messages.Add(Resources.Messages.IX() + allocation.EntryOrderId + Resources.Messages.Ix());
                }
                else if (stopOrder == null && limitOrder == null)
                {
                    continue;
                }

                protections.Add(new ProtectionOrder(allocation.EntryOrderId, remaining, stopOrder?.StopPrice, limitOrder?.LimitPrice, customOrders.Length != 0));
            }

            return new PositionCloseRequest(false, totalClose, allocations, legsToCancel, protections.ToArray(), messages.ToArray(), trackOutsideShrink ? outsideShrink : decimal.Zero);
        }

        /// <summary>
        /// For each entry, oldest first, picks a quantity to protect and target stop and limit
        /// prices, then either leaves the children alone, patches them in place, or cancels them
        /// and adds an exit plan. Any rule breach returns Fail at once, discarding what was
        /// collected for earlier entries.
        /// </summary>
        public static AmendmentOutcome BuildProtectionPlan(IReadOnlyList<RemainingEntry> entries, IReadOnlyList<BrokerOrder> orders, decimal? stopPrice, decimal? takeProfit, bool clearStop, bool clearTakeProfit, decimal targetQuantity, bool resize)
        {
            var patches = new List<OrderDetails>();
            var cancels = new List<CancelGroup>();
            var exits = new List<ExitPlan>();
            var messages = new List<string>();

            RemainingEntry[] sorted = entries
                .OrderBy(e => e.CreatedTicks <= 0L ? long.MaxValue : e.CreatedTicks)
                .ThenBy(e => e.EntryOrderId)
                .ToArray();
            // Maps each entry to its live children; ToDictionary throws if two entries share an
            // EntryOrderId.
            Dictionary<long, BrokerOrder[]> childrenByEntry = sorted.ToDictionary(
                e => e.EntryOrderId,
                e => orders.Where(o => o.EntryOrderId == e.EntryOrderId && o.RemainingQuantity > decimal.Zero).ToArray());

            decimal totalRemaining = sorted.Sum(e => Math.Max(decimal.Zero, e.RemainingQuantity));
            decimal target = Math.Max(decimal.Zero, targetQuantity);
            // With resize, the excess over target is trimmed from entries in sorted order.
            // Example: total 30 and target 20 give excess 10, so entries of 6 and 24 end at 0 and
            // 20.
            decimal excess = resize ? Math.Max(decimal.Zero, totalRemaining - target) : decimal.Zero;
            // Protected quantity counts, per entry with children, the larger of its stop and limit
            // sums.
            decimal protectedQuantity = sorted
                .Where(e => childrenByEntry[e.EntryOrderId].Length != 0)
                .Sum(e => GetChildProtectedQuantity(childrenByEntry[e.EntryOrderId]));
            decimal unprotectedRemaining = sorted
                .Where(e => childrenByEntry[e.EntryOrderId].Length == 0)
                .Sum(e => Math.Max(decimal.Zero, e.RemainingQuantity));
            // Without resize, only unprotected entries are trimmed, by whatever they hold beyond
            // the target not already covered. Example: target 20, protected 12, unprotected 15
            // give uncoveredTarget 8 and uncoveredExcess 7.
            decimal uncoveredTarget = Math.Max(decimal.Zero, target - protectedQuantity);
            decimal uncoveredExcess = Math.Max(decimal.Zero, unprotectedRemaining - uncoveredTarget);

            foreach (var entry in sorted)
            {
                decimal remaining = Math.Max(decimal.Zero, entry.RemainingQuantity);
                BrokerOrder[] children = childrenByEntry[entry.EntryOrderId];

                decimal quantity;
                if (resize)
                {
                    decimal take = Math.Min(remaining, excess);
                    excess -= take;
                    quantity = remaining - take;
                }
                else if (children.Length != 0)
                {
                    // When not resizing, an entry that has children keeps its full remaining
                    // quantity.
                    quantity = remaining;
                }
                else
                {
                    decimal take = Math.Min(remaining, uncoveredExcess);
                    uncoveredExcess -= take;
                    quantity = remaining - take;
                }

                BrokerOrder[] stops = children.Where(o => o.IsStop).ToArray();
                BrokerOrder[] limits = children.Where(o => !o.IsStop).ToArray();

                // Setting a new price on a kind that has a custom leg fails the whole plan.
                if (stopPrice.HasValue && !clearStop && stops.Any(o => !o.IsStandard))
                {
                    return Fail(Resources.Messages.IY() + entry.EntryOrderId + Resources.Messages.Iy());
                }

                if (takeProfit.HasValue && !clearTakeProfit && limits.Any(o => !o.IsStandard))
                {
                    return Fail(Resources.Messages.IZ() + entry.EntryOrderId + Resources.Messages.Iz());
                }

                bool customStop = stops.Any(o => !o.IsStandard);
                bool customLimit = limits.Any(o => !o.IsStandard);
                // A custom leg is kept only when its kind is neither cleared nor given a new
                // price.
                bool keepCustomStop = !clearStop && !stopPrice.HasValue && customStop;
                bool keepCustomLimit = !clearTakeProfit && !takeProfit.HasValue && customLimit;
                decimal[] stopPrices = stops
                    .Where(o => o.IsStandard && o.StopPrice.HasValue)
                    .Select(o => o.StopPrice.Value)
                    .Distinct()
                    .ToArray();
                decimal[] limitPrices = limits
                    .Where(o => o.IsStandard && o.LimitPrice.HasValue)
                    .Select(o => o.LimitPrice.Value)
                    .Distinct()
                    .ToArray();

                // Here every leg of the kind is standard, so more than one leg of a kind is
                // rejected unless that kind is being cleared.
                if (!clearStop && !customStop && stops.Length > 1)
                {
                    return Fail(Resources.Messages.iA() + entry.EntryOrderId + Resources.Messages.ia());
                }

                if (!clearTakeProfit && !customLimit && limits.Length > 1)
                {
                    return Fail(Resources.Messages.iA() + entry.EntryOrderId + Resources.Messages.iB());
                }

                // An existing price is reused only when exactly one distinct standard price exists
                // and there is no custom leg.
                decimal? existingStop = !customStop && stopPrices.Length == 1 ? stopPrices[0] : null;
                decimal? existingLimit = !customLimit && limitPrices.Length == 1 ? limitPrices[0] : null;
                bool hasStops = stops.Length != 0;
                bool hasLimits = limits.Length != 0;
                // Clearing wins, then a newly supplied price, then the existing one.
                decimal? newStop = clearStop ? null : stopPrice ?? existingStop;
                decimal? newLimit = clearTakeProfit ? null : takeProfit ?? existingLimit;
                bool addStop = !hasStops && newStop.HasValue;
                bool addLimit = !hasLimits && newLimit.HasValue;

                // Adding a missing leg beside a custom leg of the other kind is rejected.
                if ((addStop && customLimit) || (addLimit && customStop))
                {
                    return Fail(Resources.Messages.ib() + entry.EntryOrderId + Resources.Messages.iC());
                }

                // A zero quantity needs no legs. Any children then go to cancellation, and no exit
                // is added because protectQuantity is zero when resizing.
                bool needStop = (newStop.HasValue || keepCustomStop) && quantity > decimal.Zero;
                bool needLimit = (newLimit.HasValue || keepCustomLimit) && quantity > decimal.Zero;

                decimal stopQuantity = stops.Sum(o => o.RemainingQuantity);
                decimal limitQuantity = limits.Sum(o => o.RemainingQuantity);
                // When both kinds exist, the smaller sum is used. Example: stops 10 and limits 6
                // give 6.
                decimal coveredQuantity = hasStops && hasLimits
                    ? Math.Min(stopQuantity, limitQuantity)
                    : hasStops ? stopQuantity : limitQuantity;
                // With no children the entry's quantity is used; when resizing, covered is capped
                // by quantity; otherwise covered is used as is.
                decimal protectQuantity = children.Length == 0
                    ? quantity
                    : resize ? Math.Min(coveredQuantity, quantity) : coveredQuantity;

                // Oversized only when resizing and some leg holds more than the target. Example: a
                // stop of 10 against protectQuantity 6.
                bool oversized = protectQuantity > decimal.Zero
                    && children.Length != 0
                    && resize
                    && (stopQuantity > protectQuantity || limitQuantity > protectQuantity);
                // sameShape means the existing legs match the needed legs kind for kind. A kind is
                // ok when its leg is not needed, is a kept custom leg, or has a single standard
                // price equal to the target.
                bool sameShape = hasStops == needStop && hasLimits == needLimit;
                bool stopOk = !needStop || keepCustomStop
                    || (hasStops && !customStop && stopPrices.Length == 1 && stopPrices[0] == newStop);
                bool limitOk = !needLimit || keepCustomLimit
                    || (hasLimits && !customLimit && limitPrices.Length == 1 && limitPrices[0] == newLimit);

                // Nothing about this entry needs to change.
                if (sameShape && !oversized && stopOk && limitOk)
                {
                    continue;
                }

                bool patchStop = needStop && !keepCustomStop && !stopOk;
                bool patchLimit = needLimit && !keepCustomLimit && !limitOk;
                // In-place patching needs exactly one standard, non-fractional, patchable leg of
                // each kind being patched.
                bool stopPatchable = !patchStop
                    || (stops.Length == 1 && stops[0].IsStandard && !stops[0].IsFractional && stops[0].CanPatchInPlace);
                bool limitPatchable = !patchLimit
                    || (limits.Length == 1 && limits[0].IsStandard && !limits[0].IsFractional && limits[0].CanPatchInPlace);

                // Each patch carries only the changed price and leaves the other price null.
                if (sameShape && !oversized && children.Length != 0 && stopPatchable && limitPatchable)
                {
                    if (patchStop)
                    {
                        patches.Add(new OrderDetails(stops[0].OrderId, stops[0].AlpacaOrderId, entry.EntryOrderId, newStop, null));
                    }

                    if (patchLimit)
                    {
                        patches.Add(new OrderDetails(limits[0].OrderId, limits[0].AlpacaOrderId, entry.EntryOrderId, null, newLimit));
                    }

                    continue;
                }

                // With no children there is nothing to cancel, and the entry goes straight to an
                // exit plan.
                BrokerOrder[] toCancel = children.Length != 0
                    ? SelectOrdersToCancel(children, stops, limits, needStop, needLimit, clearStop, clearTakeProfit, oversized, addStop || addLimit, stopOk, limitOk)
                    : Array.Empty<BrokerOrder>();

                // Fails if the cancel set would remove a custom leg that was meant to be kept.
                if ((keepCustomStop && toCancel.Any(o => o.IsStop && !o.IsStandard))
                    || (keepCustomLimit && toCancel.Any(o => !o.IsStop && !o.IsStandard)))
                {
                    return Fail(Resources.Messages.ic() + entry.EntryOrderId + Resources.Messages.iD());
                }

                var excluded = new HashSet<long>();
                if (toCancel.Length != 0)
                {
                    cancels.AddRange(GroupByLegs(toCancel));
                    foreach (var order in toCancel)
                    {
                        excluded.Add(order.OrderId);
                    }
                }

                // A leg that survives cancellation with the target price is not re-placed, so its
                // price is left null in the exit plan.
                bool keepStop = keepCustomStop
                    || (hasStops && stops.All(o => !excluded.Contains(o.OrderId)) && !customStop && stopPrices.Length == 1 && stopPrices[0] == newStop);
                bool keepLimit = keepCustomLimit
                    || (hasLimits && limits.All(o => !excluded.Contains(o.OrderId)) && !customLimit && limitPrices.Length == 1 && limitPrices[0] == newLimit);
                decimal? exitStop = keepStop ? null : newStop;
                decimal? exitLimit = keepLimit ? null : newLimit;

                // An exit is added only for a positive quantity with at least one price still to
                // place.
                if (protectQuantity > decimal.Zero && (exitStop.HasValue || exitLimit.HasValue))
                {
                    exits.Add(new ExitPlan(entry.EntryOrderId, protectQuantity, exitStop, exitLimit));
                }
            }

            // unchanged is true only without patches, cancels or exits; messages is never filled
            // in this method.
            bool unchanged = patches.Count == 0 && cancels.Count == 0 && exits.Count == 0;
            return new AmendmentOutcome(unchanged, null, patches.ToArray(), cancels.ToArray(), exits.ToArray(), messages.ToArray());
        }

        /// <summary>
        /// Spends closeQuantity less alreadyClosed across the request's allocations in order. Each
        /// entry's remaining quantity comes from RemainingBeforeClose minus what closedByEntry says
        /// is already closed, with missing ids counting as zero.
        /// </summary>
        public static CloseAllocationPlan BuildProtectionOrders(PositionCloseRequest request, IReadOnlyList<BrokerOrder> orders, decimal closeQuantity, IReadOnlyDictionary<long, decimal> closedByEntry, decimal alreadyClosed, bool applyOutsideShrink)
        {
            decimal available = Math.Max(decimal.Zero, closeQuantity - Math.Max(decimal.Zero, alreadyClosed));
            Dictionary<long, ProtectionOrder> protectionsByEntry = request.PostCloseProtections.ToDictionary(p => p.EntryOrderId);
            HashSet<long> excludedOrderIds = request.LegsToCancelBeforeClose.SelectMany(l => l.AllLegOrderIdsInGroup).ToHashSet();
            var plans = new List<(long EntryOrderId, decimal Remaining, decimal? StopPrice, decimal? LimitPrice)>(request.EntryAllocations.Length);

            foreach (var allocation in request.EntryAllocations)
            {
                decimal closed = Math.Max(decimal.Zero, closedByEntry.GetValueOrDefault(allocation.EntryOrderId));
                decimal remaining = Math.Max(decimal.Zero, allocation.RemainingBeforeClose - closed);
                decimal? stop;
                decimal? limit;
                // Prices come from the planned protection if there is one. Otherwise they come
                // from the first priced standard child of this entry among the legs cancelled
                // before the close, so those prices carry over.
                if (protectionsByEntry.TryGetValue(allocation.EntryOrderId, out var protection))
                {
                    stop = protection.StopLoss;
                    limit = protection.TakeProfit;
                }
                else
                {
                    stop = null;
                    limit = null;
                    if (excludedOrderIds.Count > 0)
                    {
                        BrokerOrder[] candidates = orders
                            .Where(o => o.EntryOrderId == allocation.EntryOrderId
                                && o.RemainingQuantity > decimal.Zero
                                && excludedOrderIds.Contains(o.OrderId))
                            .ToArray();
                        stop = candidates.FirstOrDefault(o => o.IsStandard && o.IsStop && o.StopPrice.HasValue)?.StopPrice;
                        limit = candidates.FirstOrDefault(o => o.IsStandard && !o.IsStop && o.LimitPrice.HasValue)?.LimitPrice;
                    }
                }

                plans.Add((allocation.EntryOrderId, remaining, stop, limit));
            }

            decimal closeLeft = available;
            decimal shrinkLeft = applyOutsideShrink ? Math.Max(decimal.Zero, request.OutsideShrink) : decimal.Zero;
            var closes = new List<(long, decimal)>(plans.Count);
            var records = new List<PositionCloseRecord>(plans.Count);

            foreach (var plan in plans)
            {
                // Example: available 10 across remaining 4 and 9 closes 4, then 6.
                decimal closeQty = Math.Min(plan.Remaining, closeLeft);
                closeLeft -= closeQty;
                if (closeQty > decimal.Zero)
                {
                    closes.Add((plan.EntryOrderId, closeQty));
                }

                // Shrink applies only to what stays after this entry's close. Example: remaining
                // 9, close 6, shrinkLeft 5 gives shrink 3 and protectedQty max(6, 6) = 6.
                decimal shrink = Math.Min(Math.Max(decimal.Zero, plan.Remaining - closeQty), shrinkLeft);
                shrinkLeft -= shrink;
                decimal protectedQty = Math.Max(closeQty, plan.Remaining - shrink);

                // Priced entries get a record for the protected quantity; unpriced entries get a
                // record only for what they closed, with no prices.
                if (plan.StopPrice.HasValue || plan.LimitPrice.HasValue)
                {
                    if (protectedQty > decimal.Zero)
                    {
                        records.Add(new PositionCloseRecord(plan.EntryOrderId, protectedQty, closeQty, plan.StopPrice, plan.LimitPrice, applyOutsideShrink));
                    }
                }
                else if (closeQty > decimal.Zero)
                {
                    records.Add(new PositionCloseRecord(plan.EntryOrderId, closeQty, closeQty, null, null, applyOutsideShrink));
                }
            }

            return new CloseAllocationPlan(available, closes.ToArray(), records.ToArray());
        }

        /// <summary>
        /// Returns all children when a leg is being added, a leg is oversized, no leg is needed, or
        /// any child is OCO-paired or fractional. Otherwise it returns only the kinds being
        /// cleared, no longer needed or mismatched. If that selects nothing, it falls back to all
        /// children.
        /// </summary>
        private static BrokerOrder[] SelectOrdersToCancel(BrokerOrder[] children, BrokerOrder[] stops, BrokerOrder[] limits, bool needStop, bool needLimit, bool clearStop, bool clearLimit, bool oversized, bool addingLeg, bool stopOk, bool limitOk)
        {
            if (addingLeg || oversized)
            {
                return children;
            }

            if (!needStop && !needLimit)
            {
                return children;
            }

            if (children.Any(o => o.IsOcoPaired || o.IsFractional))
            {
                return children;
            }

            var selected = new List<BrokerOrder>();
            if (clearStop || !needStop || !stopOk)
            {
                selected.AddRange(stops);
            }

            if (clearLimit || !needLimit || !limitOk)
            {
                selected.AddRange(limits);
            }

            return selected.Count > 0 ? selected.ToArray() : children;
        }

        /// <summary>
        /// OCO-paired orders with a non-blank group key share one group, matched
        /// case-insensitively; every other order is keyed by its own broker order id. Each group is
        /// led by its lowest OrderId leg and lists the distinct OrderIds.
        /// </summary>
        internal static CancelGroup[] GroupByLegs(IReadOnlyList<BrokerOrder> orders)
        {
            if (orders.Count == 0)
            {
                return Array.Empty<CancelGroup>();
            }

            var groups = new List<CancelGroup>();
            foreach (var group in orders.GroupBy(GetGroupKeyOrId, StringComparer.OrdinalIgnoreCase))
            {
                BrokerOrder[] legs = group.OrderBy(o => o.OrderId).ToArray();
                BrokerOrder first = legs[0];
                groups.Add(new CancelGroup(first.AlpacaOrderId, first.OrderId, legs.Select(o => o.OrderId).Distinct().ToArray()));
            }

            return groups.ToArray();
        }

        private static string GetGroupKeyOrId(BrokerOrder order)
        {
            if (!string.IsNullOrWhiteSpace(order.GroupKey) && order.IsOcoPaired)
            {
                return order.GroupKey;
            }

            return Resources.Messages.oE() + order.AlpacaOrderId;
        }

        /// <summary>
        /// Uses the larger sum, so a stop of 5 and a limit of 8 count as 8 protected.
        /// </summary>
        private static decimal GetChildProtectedQuantity(BrokerOrder[] children)
        {
            decimal stopQuantity = children.Where(o => o.IsStop).Sum(o => o.RemainingQuantity);
            decimal limitQuantity = children.Where(o => !o.IsStop).Sum(o => o.RemainingQuantity);
            return Math.Max(stopQuantity, limitQuantity);
        }

        /// <summary>
        /// Every failure reports false with the message and carries no patches, cancels, exits or
        /// messages.
        /// </summary>
        private static AmendmentOutcome Fail(string message)
        {
            return new AmendmentOutcome(false, message, Array.Empty<OrderDetails>(), Array.Empty<CancelGroup>(), Array.Empty<ExitPlan>(), Array.Empty<string>());
        }
    }
}
