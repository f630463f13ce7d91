/*
 * Works out, for a set of broker-owned entries, how much volume each still holds, and turns that
 * into cancel, resize and add instructions for their open child orders. ComputeFillVolumes is the
 * shared core. It derives each entry's remaining volume, which is filled volume less current and
 * prior closes, or for an unfilled entry the largest open child volume. It then trims the total to
 * an optional target and returns position-aligned remaining, trimmed and kept arrays.
 * BuildFillRecords spreads a close volume over those amounts to decide which children to cancel
 * and re-create, while BuildSubmissionSummary turns price and cancel flags into a single bulk
 * request.
 */
#nullable enable
using WELVORO.Core.LiveBroker;

namespace Trading;

internal static class OrderFillCalculator
{
    /// <summary>
    /// True only for an "LMT" order with the CU() role or an "STP" order with the CV() role, and in
    /// both cases only with a positive price; a null price fails both checks. Callers rely on this
    /// before reading Price.Value.
    /// </summary>
    public static bool IsEligibleOrder(OrderSnapshot order)
    {
        if (order.Role == Resources.Messages.CU() &&
            string.Equals(order.OrderType, "LMT", StringComparison.OrdinalIgnoreCase) &&
            order.Price is > 0d)
            return true;

        return order.Role == Resources.Messages.CV() &&
               string.Equals(order.OrderType, "STP", StringComparison.OrdinalIgnoreCase) &&
               order.Price > 0d;
    }

    /// <summary>
    /// Applies the same per-entry rule as ComputeFillVolumes but sums it without any trimming. For
    /// example, an entry filled 10 with 3 currently filled and 2 previously closed adds 5. Negative
    /// map values count as 0, and a difference below 0 adds 0.
    /// </summary>
    public static long SumNetFilledVolume(
        IReadOnlyList<LiveBrokerOwnedEntry> entries,
        IReadOnlyDictionary<long, long> currentFilledByOrderId,
        IReadOnlyDictionary<long, long>? priorCloseByEntry,
        IReadOnlyList<OrderSnapshot> openOrders)
    {
        long total = 0;
        for (int index = 0; index < entries.Count; index++)
        {
            LiveBrokerOwnedEntry entry = entries[index];
            if (entry.FilledVolume <= 0)
            {
                // An unfilled entry counts its working volume: the largest OpenVolume among its
                // linked open orders, not their sum. Two children of 4 each add 4, and no children
                // add 0.
                long workingVolume = openOrders
                    .Where(order => order.EntryOrderId == entry.OrderId)
                    .Select(order => order.OpenVolume)
                    .DefaultIfEmpty(0L)
                    .Max();
                // checked makes an overflowing total throw OverflowException instead of wrapping.
                total = checked(total + workingVolume);
                continue;
            }

            long currentFilled = currentFilledByOrderId.TryGetValue(entry.OrderId, out long filled)
                ? Math.Max(0L, filled)
                : 0L;
            long priorClosed = priorCloseByEntry is not null && priorCloseByEntry.TryGetValue(entry.OrderId, out long closed)
                ? Math.Max(0L, closed)
                : 0L;
            total = checked(total + Math.Max(0L, entry.FilledVolume - currentFilled - priorClosed));
        }

        return total;
    }

    /// <summary>
    /// Without a request, the clamped total is returned. Otherwise, the part of effectiveFilled
    /// beyond singleEntryRemainingVolume counts as already covered. For example, request 10,
    /// effectiveFilled 6 and single remaining 2 give covered 4, so 6 is returned, further capped by
    /// totalRemaining.
    /// </summary>
    public static long CapVolumeToOpen(long totalRemaining, long effectiveFilled, long? requestedVolume, long singleEntryRemainingVolume)
    {
        long cappedTotal = Math.Max(0L, totalRemaining);
        if (!requestedVolume.HasValue)
            return cappedTotal;

        long alreadyCovered = Math.Max(0L, Math.Max(0L, effectiveFilled) - Math.Max(0L, singleEntryRemainingVolume));
        return Math.Min(Math.Max(0L, Math.Max(0L, requestedVolume.Value) - alreadyCovered), cappedTotal);
    }

    /// <summary>
    /// The cap is openVolume less prior closes and effective fills, floored at 0. For example, open
    /// 20, prior 5 and filled 6 give 9, so with the request above the result is min(6, 9) = 6.
    /// </summary>
    public static long ComputeAvailableVolume(long openVolume, long priorClosedVolume, long effectiveFilled, long? requestedVolume, long singleEntryRemainingVolume)
    {
        return CapVolumeToOpen(
            Math.Max(0L, openVolume - Math.Max(0L, priorClosedVolume) - Math.Max(0L, effectiveFilled)),
            effectiveFilled,
            requestedVolume,
            singleEntryRemainingVolume);
    }

    public static (long[] Remaining, long[] Trimmed, long[] Kept) ComputeFillVolumes(
        IReadOnlyList<LiveBrokerOwnedEntry> entries,
        IReadOnlyDictionary<long, long> currentFilledByOrderId,
        long? totalRemainingVolume,
        IReadOnlyList<OrderSnapshot> openOrders,
        IReadOnlyDictionary<long, long>? priorCloseByEntry = null)
    {
        // All three result arrays are indexed by position in entries, and later code pairs them
        // with entries[index].
        int count = entries.Count;
        long[] remainingByPosition = new long[count];
        long totalRemaining = 0;
        for (int index = 0; index < count; index++)
        {
            LiveBrokerOwnedEntry entry = entries[index];
            long currentFilled = currentFilledByOrderId.TryGetValue(entry.OrderId, out long filled)
                ? Math.Max(0L, filled)
                : 0L;
            long priorClosed = priorCloseByEntry is not null && priorCloseByEntry.TryGetValue(entry.OrderId, out long closed)
                ? Math.Max(0L, closed)
                : 0L;
            // Filled entries use filled minus current fills minus prior closes, floored at 0;
            // unfilled entries use the largest open child volume, as in SumNetFilledVolume.
            long remaining = entry.FilledVolume > 0
                ? Math.Max(0L, entry.FilledVolume - currentFilled - priorClosed)
                : openOrders
                    .Where(order => order.EntryOrderId == entry.OrderId)
                    .Select(order => order.OpenVolume)
                    .DefaultIfEmpty(0L)
                    .Max();
            remainingByPosition[index] = remaining;
            totalRemaining = checked(totalRemaining + remaining);
        }

        // A null target keeps everything. Otherwise the target is clamped to between 0 and
        // totalRemaining, so a negative target trims the whole total and a larger one trims
        // nothing.
        long target = totalRemainingVolume.HasValue
            ? Math.Min(totalRemaining, Math.Max(0L, totalRemainingVolume.Value))
            : totalRemaining;
        long excess = Math.Max(0L, totalRemaining - target);
        // The excess is split across positions by ExitCloseHelpers.DistributeVolume, using the
        // remaining volumes as the per-position amounts.
        long[] trimmedByPosition = ExitCloseHelpers.DistributeVolume(remainingByPosition, excess);

        long[] keptByPosition = new long[count];
        for (int index = 0; index < count; index++)
            keptByPosition[index] = Math.Max(0L, remainingByPosition[index] - trimmedByPosition[index]);

        return (remainingByPosition, trimmedByPosition, keptByPosition);
    }

    /// <summary>
    /// Returns one CancelOutcome per entry that receives any close volume, skipping entries that
    /// receive none. It returns nothing when there are no entries or closeVolume is not positive.
    /// </summary>
    public static CancelOutcome[] BuildFillRecords(
        IReadOnlyList<LiveBrokerOwnedEntry> entries,
        IReadOnlyDictionary<long, long> currentFilledByOrderId,
        long? totalRemainingVolume,
        long closeVolume,
        IReadOnlyList<OrderSnapshot> openOrders,
        bool excludeTrimmed,
        IReadOnlyDictionary<long, long>? priorCloseByEntry = null)
    {
        if (entries.Count == 0 || closeVolume <= 0)
            return Array.Empty<CancelOutcome>();

        (long[] remainingByPosition, long[] trimmedByPosition, long[] keptByPosition) =
            ComputeFillVolumes(entries, currentFilledByOrderId, totalRemainingVolume, openOrders, priorCloseByEntry);
        // Close volume goes first to kept volumes. Whatever is not placed there is then spread
        // over each position's spare room, which is its untrimmed remaining volume minus its
        // allocation.
        long[] allocationByPosition = ExitCloseHelpers.DistributeVolume(keptByPosition, closeVolume);

        long leftover = Math.Max(0L, closeVolume - allocationByPosition.Sum());
        long[] extraByPosition = Array.Empty<long>();
        if (leftover > 0)
        {
            long[] spareByPosition = new long[entries.Count];
            for (int index = 0; index < entries.Count; index++)
                spareByPosition[index] = Math.Max(0L, remainingByPosition[index] - allocationByPosition[index]);
            extraByPosition = ExitCloseHelpers.DistributeVolume(spareByPosition, leftover);
        }

        var outcomes = new List<CancelOutcome>();
        for (int index = 0; index < entries.Count; index++)
        {
            long allocated = allocationByPosition[index];
            long extra = extraByPosition.Length != 0 ? extraByPosition[index] : 0L;
            long entryOrderId = entries[index].OrderId;
            long kept = keptByPosition[index];
            // totalClose includes extra taken from trimmed room, while remainingAfterClose depends
            // only on kept and the first allocation.
            long totalClose = checked(allocated + extra);
            long remainingAfterClose = Math.Max(0L, kept - allocated);
            if (totalClose <= 0)
                continue;

            OrderSnapshot[] entryOrders = openOrders
                .Where(order => order.EntryOrderId == entryOrderId && order.OpenVolume > 0)
                .ToArray();
            // With no live child orders there is nothing to cancel, so the outcome records volumes
            // only.
            if (entryOrders.Length == 0)
            {
                outcomes.Add(new CancelOutcome(entryOrderId, kept, totalClose, remainingAfterClose, Array.Empty<long>(), Array.Empty<ReplacementOrder>(), Array.Empty<string>()));
                continue;
            }

            // A fully closed entry cancels every live child, listed by ascending id, with no
            // replacements.
            if (remainingAfterClose == 0)
            {
                outcomes.Add(new CancelOutcome(entryOrderId, kept, totalClose, remainingAfterClose, entryOrders.Select(order => order.OrderId).Order().ToArray(), Array.Empty<ReplacementOrder>(), Array.Empty<string>()));
                continue;
            }

            var cancelOrderIds = new List<long>();
            var replacements = new List<ReplacementOrder>();
            var messages = new List<string>();
            var resized = new List<(OrderSnapshot Order, long Volume)>();
            foreach (OrderSnapshot order in entryOrders)
            {
                // An ineligible child is neither resized nor cancelled; it only adds a message.
                if (!IsEligibleOrder(order))
                {
                    messages.Add($"{Resources.Messages.CW()}{order.OrderId}{Resources.Messages.Cw()}{order.Role}{Resources.Messages.CX()}{entryOrderId}{Resources.Messages.Cx()}{order.OrderType}{Resources.Messages.CY()}");
                    continue;
                }

                // Unless excludeTrimmed is set, a child larger than kept may also hold part of its
                // entry's trimmed volume. For example, OpenVolume 8, kept 5 and trimmed 2 release
                // min(2, 3) = 2, so with remainingAfterClose 3 the new size is min(8, 5) = 5.
                long released = excludeTrimmed
                    ? 0L
                    : Math.Min(trimmedByPosition[index], Math.Max(0L, order.OpenVolume - kept));
                resized.Add((order, Math.Min(order.OpenVolume, checked(remainingAfterClose + released))));
            }

            // Resizing is all-or-nothing per entry. If any eligible child's size changes, every
            // eligible child is cancelled and re-created at its new volume, or dropped when that
            // volume is 0; otherwise nothing is cancelled.
            if (resized.Any(item => item.Volume != item.Order.OpenVolume))
            {
                foreach ((OrderSnapshot order, long volume) in resized)
                {
                    cancelOrderIds.Add(order.OrderId);
                    if (volume > 0)
                        replacements.Add(new ReplacementOrder(order.Role, order.Price.Value, volume));
                }
            }

            // This outcome passes allocated, without the extra, as its close figure. Replacements
            // with the CU() role are ordered first.
            outcomes.Add(new CancelOutcome(
                entryOrderId,
                kept,
                allocated,
                remainingAfterClose,
                cancelOrderIds.Order().ToArray(),
                replacements.OrderBy(replacement => replacement.Role == Resources.Messages.CU() ? 0 : 1).ToArray(),
                messages.ToArray()));
        }

        return outcomes.ToArray();
    }

    /// <summary>
    /// Collects cancels, modifications and new legs for all entries, using the kept volumes from
    /// ComputeFillVolumes as per-entry limits. A null price leaves a leg unchanged unless its
    /// cancel flag is set.
    /// </summary>
    public static BulkOrderRequest BuildSubmissionSummary(
        IReadOnlyList<LiveBrokerOwnedEntry> entries,
        IReadOnlyDictionary<long, long> currentFilledByOrderId,
        long? totalRemainingVolume,
        IReadOnlyList<OrderSnapshot> openOrders,
        double? primaryPrice,
        double? secondaryPrice,
        bool cancelPrimary,
        bool cancelSecondary,
        bool isReduceOnly,
        IReadOnlyDictionary<long, long>? priorCloseByEntry = null)
    {
        var orderIds = new List<long>();
        var modifications = new List<ModifyLeg>();
        var additions = new List<AddLeg>();
        long[] volumeLimits = ComputeFillVolumes(entries, currentFilledByOrderId, totalRemainingVolume, openOrders, priorCloseByEntry).Kept;

        for (int index = 0; index < entries.Count; index++)
        {
            long entryOrderId = entries[index].OrderId;
            long volumeLimit = volumeLimits[index];
            OrderSnapshot[] entryOrders = openOrders
                .Where(order => order.EntryOrderId == entryOrderId && order.OpenVolume > 0)
                .ToArray();
            var primary = entryOrders.FirstOrDefault(order => order.Role == Resources.Messages.CU());
            var secondary = entryOrders.FirstOrDefault(order => order.Role == Resources.Messages.CV());
            // The first non-blank OCA group among the entry's children is attached to legs that
            // RecordFillDetails adds.
            string? ocaGroup = entryOrders
                .Select(order => order.OcaGroup)
                .FirstOrDefault(group => !string.IsNullOrWhiteSpace(group));

            // The shared-group path applies only when exactly one leg is to be cancelled and both
            // legs exist, with positive ids and the same non-blank OCA group. Every other case
            // handles each leg separately.
            bool sharedOcaGroup = (cancelPrimary ^ cancelSecondary) &&
                                  primary.OrderId > 0 &&
                                  secondary.OrderId > 0 &&
                                  !string.IsNullOrWhiteSpace(primary.OcaGroup) &&
                                  string.Equals(primary.OcaGroup, secondary.OcaGroup, StringComparison.Ordinal);
            if (!sharedOcaGroup)
            {
                RecordFillDetails(Resources.Messages.CU(), "LMT", primary, primaryPrice, cancelPrimary);
                RecordFillDetails(Resources.Messages.CV(), "STP", secondary, secondaryPrice, cancelSecondary);
                continue;
            }

            // Rather than modifying the kept leg inside the shared group, both legs are cancelled
            // and the kept one is re-added as a new leg with no OCA group.
            var cancelled = cancelPrimary ? primary : secondary;
            var kept = cancelPrimary ? secondary : primary;
            string keptOrderType = cancelPrimary ? "STP" : "LMT";
            string keptRole = cancelPrimary ? Resources.Messages.CV() : Resources.Messages.CU();
            double? keptPrice = cancelPrimary ? secondaryPrice : primaryPrice;

            // A target of zero or less, or a reduce-only entry with nothing kept, cancels both
            // legs and adds nothing.
            if ((totalRemainingVolume.HasValue && totalRemainingVolume.Value <= 0) || (isReduceOnly && volumeLimit == 0))
            {
                orderIds.Add(cancelled.OrderId);
                orderIds.Add(kept.OrderId);
                continue;
            }

            // The exception is marked as not sent, so the failure is reported before any part of
            // the request goes out.
            if (!IsEligibleOrder(kept))
                throw LiveBrokerExceptionData.MarkSubmissionNotSent(new InvalidOperationException(
                    $"{Resources.Messages.CZ()}{kept.OrderId}{Resources.Messages.Cw()}{kept.Role}{Resources.Messages.cA()}{keptOrderType}{Resources.Messages.ca()}{kept.OrderType}{Resources.Messages.Cy()}{cancelled.OrderId}{Resources.Messages.Cz()}{cancelled.Role}{Resources.Messages.cB()}{cancelled.OcaGroup}{Resources.Messages.cb()}"));

            orderIds.Add(cancelled.OrderId);
            orderIds.Add(kept.OrderId);
            // A limit of 0 falls back to the leg's full open volume. A null price reuses the leg's
            // own price, which IsEligibleOrder has shown to be positive.
            long volume = volumeLimit > 0 ? Math.Min(kept.OpenVolume, volumeLimit) : kept.OpenVolume;
            double price = keptPrice ?? kept.Price.Value;
            if (volume > 0)
                additions.Add(new AddLeg(entryOrderId, keptRole, price, volume, null));

            // A local function, so it writes to the shared lists and reads volumeLimit,
            // entryOrderId and ocaGroup of the current entry. Checks run in order: cancel wins, a
            // null price skips the leg, a missing leg is added at volumeLimit, and a type mismatch
            // throws.
            void RecordFillDetails(string role, string orderType, OrderSnapshot order, double? legPrice, bool cancel)
            {
                if (cancel)
                {
                    if (order.OrderId > 0)
                        orderIds.Add(order.OrderId);
                    return;
                }

                if (!legPrice.HasValue)
                    return;

                if (order.OrderId <= 0)
                {
                    if (volumeLimit > 0)
                        additions.Add(new AddLeg(entryOrderId, role, legPrice.Value, volumeLimit, ocaGroup));
                    return;
                }

                if (!string.Equals(order.OrderType, orderType, StringComparison.OrdinalIgnoreCase))
                    throw LiveBrokerExceptionData.MarkSubmissionNotSent(new InvalidOperationException(
                        $"{Resources.Messages.CW()}{order.OrderId}{Resources.Messages.Cw()}{role}{Resources.Messages.cA()}{orderType}{Resources.Messages.ca()}{order.OrderType}{Resources.Messages.Hb()}"));

                // In reduce-only mode an entry with no kept volume has its existing leg cancelled
                // instead of modified.
                if (isReduceOnly && volumeLimit == 0)
                {
                    orderIds.Add(order.OrderId);
                    return;
                }

                long legVolume = isReduceOnly && volumeLimit > 0
                    ? Math.Min(order.OpenVolume, volumeLimit)
                    : order.OpenVolume;
                // Modifications carry total quantity, meaning already filled plus new open size;
                // for example, filled 2 and legVolume 3 send 5.
                long totalVolume = checked(order.FilledVolume + legVolume);
                bool priceChanged = !order.Price.HasValue || order.Price.Value != legPrice.Value;
                bool volumeChanged = legVolume != order.OpenVolume;
                if (priceChanged | volumeChanged)
                    modifications.Add(new ModifyLeg(order.OrderId, entryOrderId, role, legPrice.Value, totalVolume));
            }
        }

        // Ids are de-duplicated and sorted so each appears once, in ascending order.
        return new BulkOrderRequest(
            orderIds.Distinct().Order().ToArray(),
            modifications.ToArray(),
            additions.ToArray());
    }
}
