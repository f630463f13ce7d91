/*
 * Helpers for the TWS client: log templates, contract field names, small delegate targets,
 * protective-leg amendment for owned entries, TWS time parsing, pending leg creation, exit
 * allocation and mapping of contract-details replies. Amendment and exit handling share the
 * pendingOrders map and the orderLinkStore. Changed legs are marked unresolved and passed to
 * RunProtectionAmendAsync. Contract details built here set a transport factor of 1,000,000,000 per
 * native unit, and SubmitExitOrdersAsync divides exit volume by that same factor.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using Trading;

namespace WELVORO.InteractiveBrokers;

/// <summary>
/// Log message templates of the TWS client.
/// </summary>
internal static class WellKnownProviderMessages
{
    /// <summary>
    /// {Code} is a structured logging placeholder that the logger fills from the first argument.
    /// </summary>
    public const string HandleMessageFailedCode = "Handling the TWS message {Code} failed.";
}

/// <summary>
/// Contract fields the TWS client sets when it asks for contract details.
/// </summary>
internal static class TwsField
{
    public const string ReqId = "ConId";
    public const string IncludeExpired = "IncludeExpired";
}

public sealed partial class InteractiveBrokersTwsClient
{
    private sealed partial class CloseContext
    {
        public long SurplusVolume;
    }

    private sealed partial class DelegateCache
    {
        internal decimal SelectExecutionAmount(ExecutionRecord execution) => execution.Quantity;

        /// <summary>
        /// ApplyExecutionReport caches this as its selector, and the sum over matched executions
        /// gives the filled amount.
        /// </summary>
        internal decimal GetExecutionQuantity(ExecutionRecord execution) => execution.Quantity;

        /// <summary>
        /// An order with both prices counts as a stop here and, given the check below, never as a
        /// limit, so each order falls into at most one group.
        /// </summary>
        internal bool IsStopProtection(LiveBrokerProtectionOrder order) => order.StopPrice.HasValue;

        internal bool IsLimitProtection(LiveBrokerProtectionOrder order) => order.LimitPrice.HasValue && !order.StopPrice.HasValue;

        internal long GetStopVolume(LiveBrokerProtectionOrder order) => order.Volume;

        internal long GetLimitVolume(LiveBrokerProtectionOrder order) => order.Volume;

        /// <summary>
        /// An owned entry is refused without a positive order id or with a negative fill.
        /// </summary>
        internal bool IsInvalidOwnedEntry(LiveBrokerOwnedEntry entry) => entry.OrderId <= 0L || entry.FilledVolume < 0L;

        internal long SelectOwnedEntryOrderId(LiveBrokerOwnedEntry entry) => entry.OrderId;

        /// <summary>
        /// Wraps the request id in a one-element row.
        /// </summary>
        internal object[] CreateRequestIdRow(int requestId) => new object[] { requestId };

        internal LiveBrokerOwnedEntryDto ToOwnedEntryDto(LiveBrokerOwnedEntry entry) =>
            new() { OrderId = entry.OrderId, FilledVolume = entry.FilledVolume };

        /// <summary>
        /// Returns an already completed task, so awaiting it does no work.
        /// </summary>
        internal Task ProtectRemainderAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        internal long GetBracketKey(OrderBracket bracket) => bracket.EntryOrderId;

        internal long GetOrderSnapshotKey(Trading.OrderSnapshot snapshot) => snapshot.EntryOrderId;

        /// <summary>
        /// Ordering entries by this value orders them by order id, as with the two selectors below.
        /// </summary>
        internal long GetOwnedEntryTime(LiveBrokerOwnedEntry entry) => entry.OrderId;

        internal long GetOwnedEntrySequence(LiveBrokerOwnedEntry entry) => entry.OrderId;

        internal long GetOwnedEntryOrderId(LiveBrokerOwnedEntry entry) => entry.OrderId;
    }

    private sealed partial class AmendRequest
    {
        /// <summary>
        /// Moves the stop-loss and take-profit legs of the owned entries to the requested levels;
        /// a cleared level cancels its leg.
        /// </summary>
        internal async Task<ProtoOAExecutionEvent> RunOwnedEntriesAsync(Action onSubmitted)
        {
            await Client.ConnectAsync(CancelToken).ConfigureAwait(false);
            var contract = await Client.RequestContractDetailsAsync(PositionId, CancelToken).ConfigureAwait(false);
            // Explicit OrderIds win; when null, entry ids come from the links stored under
            // PositionId. The hash set drops duplicates.
            var entryIds = (OrderIds ?? Client.orderLinkStore.GetLinksByConid(PositionId).Select(link => link.EntryOrderId).ToArray()).ToHashSet();
            // Only non-rejected legs on this contract whose parent is one of the entries and whose
            // role is CU or CV are touched.
            var legs = Client.pendingOrders.Values
                .Where(order => order.Conid == contract.Id && entryIds.Contains(order.ParentId) && !order.Rejected
                                && (order.Role == Resources.Messages.CU() || order.Role == Resources.Messages.CV()))
                .ToArray();
            // The callback runs before any cancel or amend, so it fires even if a later step
            // throws.
            onSubmitted();
            // A CU leg is cancelled when UseLimit is set, and any other leg when UseStop is set.
            foreach (var cleared in legs.Where(order => order.Role == Resources.Messages.CU() ? UseLimit : UseStop))
                await Client.CancelOrderAsync(cleared.Id, CancelToken).ConfigureAwait(false);
            // A leg is amended only when its clear flag is off and a price was given; each amended
            // copy carries mutation ho, Unresolved and a fresh Updated tick.
            var amended = legs
                .Where(order => order.Role == Resources.Messages.CU() ? !UseLimit && LimitPrice.HasValue : !UseStop && StopPrice.HasValue)
                .Select(order => order.Role == Resources.Messages.CU()
                    ? order with { ExpectedStop = LimitPrice, Mutation = Resources.Messages.ho(), Unresolved = true, Updated = DateTime.UtcNow.Ticks }
                    : order with { ExpectedLimit = StopPrice, Mutation = Resources.Messages.ho(), Unresolved = true, Updated = DateTime.UtcNow.Ticks })
                .ToArray();
            // With nothing to amend, including when every leg was only cancelled, an OrderReplaced
            // event is returned and no amend request is sent.
            return amended.Length == 0
                ? new ProtoOAExecutionEvent { ExecutionType = ProtoOAExecutionType.OrderReplaced }
                : await Client.RunProtectionAmendAsync(contract, amended, CancelToken).ConfigureAwait(false);
        }
    }

    private static bool IsCancelledOrderStatus(string status) =>
        status == Resources.Messages.ID() || status == Resources.Messages.Id();

    /// <summary>
    /// ApplyExecutionReport uses this to let a pending order's quantity replace the reported one
    /// while the tracked order is still live.
    /// </summary>
    private bool MatchesOrderStatus(OrderRecord pending, TrackedOrder tracked) =>
        pending.Reference == tracked.Reference && !IsTerminalOrderStatus(tracked.Status);

    /// <summary>
    /// Overflow throws instead of wrapping: 3 gives 1000, 18 still fits in a long, 19 throws
    /// OverflowException. Zero or negative digits give 1.
    /// </summary>
    private static long PowerOfTen(int digits)
    {
        long value = 1L;
        for (var index = 0; index < digits; index++)
            value = checked(value * 10L);
        return value;
    }

    private static int GetIncrementDigits(PriceIncrementRule rule) => CountDecimalPlaces(rule.Increment);

    /// <summary>
    /// TWS times come as "yyyyMMdd HH:mm:ss" (optionally with a zone name after the time), as a
    /// bare "yyyyMMdd" day, or as epoch seconds.
    /// </summary>
    private static long ParseCompactDateMillis(string text)
    {
        var trimmed = text.Trim();
        // An 8-character value that parses as a day is read as a day, not as seconds; eight digits
        // that fail, such as 99999999 with month 99, fall through to the seconds branch.
        if (trimmed.Length == 8 && DateTime.TryParseExact(trimmed, "yyyyMMdd", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var day))
            return new DateTimeOffset(day).ToUnixTimeMilliseconds();
        // The checked multiply throws OverflowException for second counts too large to turn into
        // milliseconds.
        if (long.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds))
            return checked(seconds * 1000L);
        // 17 is the length of "yyyyMMdd HH:mm:ss"; any zone name after it is cut off and ignored,
        // so the time is always read as UTC.
        var stamp = trimmed.Length > 17 ? trimmed[..17] : trimmed;
        // Both space and hyphen separators are accepted, and AssumeUniversal with
        // AdjustToUniversal keeps the result in UTC.
        if (DateTime.TryParseExact(stamp, ["yyyyMMdd HH:mm:ss", "yyyyMMdd-HH:mm:ss"], CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var time))
            return new DateTimeOffset(time).ToUnixTimeMilliseconds();
        // Empty or unrecognized text ends here.
        throw new InvalidDataException($"TWS time '{text}' is not in a known format.");
    }

    /// <summary>
    /// The row must have at least one element, or indexing throws.
    /// </summary>
    private static string GetRowKeyText(object[] row) => ValueReader.ToInvariantString(row[0]);

    /// <summary>
    /// CU legs become Stop orders with the price in the stop slot, others Limit orders with the
    /// price in the limit slot; the id comes from the session's next order id and the reference is
    /// built the same way as for ExecuteAsync's client order ids.
    /// </summary>
    private OrderRecord CreatePendingOrder(int familyId, int parentId, long conid, string side, decimal quantity, string role, double price,
        string ocaGroup, string label, string comment, bool transmit) =>
        new(session.NextOrderId(), conid, Resources.Messages.IB() + Guid.NewGuid().ToString(Resources.Messages.K()), label, comment,
            role == Resources.Messages.CU() ? ProtoOAOrderType.Stop : ProtoOAOrderType.Limit, Now, true, DateTime.UtcNow.Ticks,
            Resources.Messages.hm(), role == Resources.Messages.CU() ? null : price, role == Resources.Messages.CU() ? price : null, side, quantity,
            false, familyId, parentId, role, ocaGroup, transmit, true, ocaGroup, false);

    /// <summary>
    /// Id, reference, side, quantity and the outside-hours flag come from the record, while type,
    /// prices and time in force are supplied by the caller.
    /// </summary>
    private TwsObject BuildOrderPayload(OrderRecord order, ProtoOAOrderType orderType, double? limitPrice, double? stopPrice, string? timeInForce) =>
        BuildOrderPayload(order.Id, order.Reference, order.Side, order.Quantity, orderType, limitPrice, stopPrice, timeInForce, order.OutsideRth);

    /// <summary>
    /// Reads the account currency once, which forex orders need before they are priced.
    /// </summary>
    private async Task InitializeAsync(CancellationToken cancellationToken) =>
        await GetAccountCurrencyAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// After the quotes are requested again, the tracked orders are refreshed too.
    /// </summary>
    private Task ShutdownAsync(CancellationToken cancellationToken) => RefreshTrackedOrdersAsync(cancellationToken);

    /// <summary>
    /// Runs in sequence: if resubscribing throws, the order refresh does not run.
    /// </summary>
    private async Task RunBackgroundAsync(CancellationToken cancellationToken)
    {
        await ResubscribeMarketDataAsync(cancellationToken).ConfigureAwait(false);
        await RefreshTrackedOrdersAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Restores quotes and orders after the connection comes back; failures are logged.
    /// </summary>
    private Task RunMessagePumpAsync() => RunBackgroundLoggedAsync();

    private Task RefreshPositionsAsync(CancellationToken cancellationToken, int requestId) => GetPositionsAsync(cancellationToken);

    /// <summary>
    /// After an execution the position's profit-and-loss stream is opened when it is missing.
    /// </summary>
    private Task FetchHistoricalBarsAsync(long conid, long requestId, long count) =>
        UpdatePnlSubscriptionsAsync([conid], cancellation.Token);

    /// <summary>
    /// A TWS error on a market-data request is reported to the quote-fault listeners.
    /// </summary>
    private void RaiseQuoteFault(int requestId, int errorCode, string message)
    {
        // Errors for request ids with no market-data state are ignored.
        if (!marketDataStates.TryGetValue(requestId, out var subscription))
            return;
        // Error code 200 becomes "IBKR200"; with no handler attached nothing is raised.
        marketDataFaultHandler?.Invoke(this, new LiveBrokerMarketDataFault
        {
            Code = "IBKR" + errorCode.ToString(CultureInfo.InvariantCulture),
            Description = message,
            OccurredAtUtc = DateTime.UtcNow,
            SymbolId = subscription.SymbolId
        });
    }

    private async Task<IReadOnlyList<LiveBrokerAccountPosition>> GetAccountPositionsAsync(long? symbolId, CancellationToken cancellationToken)
    {
        // One timestamp is shared by every returned row.
        var observedAt = DateTime.UtcNow;
        // Positions without trade data are skipped, a null symbolId keeps all symbols, and sells
        // turn negative: a sell of 5 gives -5.
        return (await GetPositionsAsync(cancellationToken).ConfigureAwait(false))
            .Where(position => position.TradeData != null && (symbolId is null || position.TradeData.SymbolId == symbolId))
            .Select(position => new LiveBrokerAccountPosition(
                position.TradeData.SymbolId,
                position.TradeData.TradeSide == ProtoOATradeSide.Sell ? -position.TradeData.Volume : position.TradeData.Volume,
                observedAt))
            .ToArray();
    }

    /// <summary>
    /// Shrinks the protective legs of the owned entries by the volume an exit filled and records
    /// the fill against each entry.
    /// </summary>
    private async Task SubmitExitOrdersAsync(ContractDetails contract, ProtoOATradeSide closingSide, string action,
        LiveBrokerOwnedEntry[] entries, long? expectedVolume, long requestTicks, int exitOrderId, long remaining,
        CancellationToken cancellationToken)
    {
        var left = remaining;
        foreach (var entry in entries)
        {
            // Entries are filled in array order: remaining 150 against fills of 100 and 80
            // allocates 100, then 50; entries reached after nothing is left, or with no fill, get
            // nothing.
            var allocated = Math.Min(left, entry.FilledVolume);
            if (allocated <= 0L)
                continue;
            orderLinkStore.AddCloseAllocation(exitOrderId, contract.Id, entry.OrderId, allocated, (int)closingSide);
            left -= allocated;
        }

        var entryIds = entries.Select(entry => entry.OrderId).ToHashSet();
        // Converts transport volume to native quantity with the same factor
        // ResolveContractDetailsAsync sets: 2,500,000,000 becomes 2.5.
        var reduction = remaining / 1_000_000_000m;
        // A leg is shrunk only if its quantity stays above zero, so a leg of exactly the reduction
        // or less is left as it is.
        var legs = pendingOrders.Values
            .Where(order => order.Conid == contract.Id && entryIds.Contains(order.ParentId) && !order.Rejected && order.Quantity > reduction)
            .Select(order => order with { Quantity = order.Quantity - reduction, Mutation = Resources.Messages.ho(), Unresolved = true, Updated = DateTime.UtcNow.Ticks })
            .ToArray();
        // The amend request goes out only when some leg changed.
        if (legs.Length != 0)
            await RunProtectionAmendAsync(contract, legs, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the contract description from a contract-details reply.
    /// </summary>
    private Task<ContractDetails> ResolveContractDetailsAsync(object reply, CancellationToken cancellationToken)
    {
        // Cancellation is checked once up front; the rest runs synchronously and is returned as a
        // completed task.
        cancellationToken.ThrowIfCancellationRequested();
        // An array reply is read from its last element.
        var details = reply is object[] row ? row[^1] : reply;
        var contract = ValueReader.ReadMember(details, Resources.Messages.iS());
        var securityType = ValueReader.ReadText(contract, Resources.Messages.HF());
        var minTick = ValueReader.ReadDecimal(details, Resources.Messages.iT());
        var multiplier = ValueReader.ReadDecimal(contract, Resources.Messages.iq());
        var sizeIncrement = ValueReader.ReadDecimal(details, Resources.Messages.JE());
        var assetClass = ToAssetClass(securityType);
        // Futures count in contracts and everything else in units; a zero or negative multiplier
        // or size increment falls back to 1.
        var quantity = new LiveBrokerQuantityContract
        {
            QuantityUnit = assetClass == AssetClass.Future ? OrderQuantityUnit.Contracts : OrderQuantityUnit.Units,
            UnitsPerLot = 1m,
            ContractMultiplier = multiplier > 0m ? multiplier : 1m,
            MinimumQuantity = ValueReader.ReadDecimal(details, Resources.Messages.Jd()),
            QuantityStep = sizeIncrement > 0m ? sizeIncrement : 1m,
            MaximumQuantity = decimal.MaxValue,
            TransportUnitsPerNativeQuantity = 1_000_000_000L
        };
        // Expiry is parsed as yyyyMMdd and the contract month as yyyyMM; text that does not parse
        // gives null.
        var expiry = ValueReader.ReadText(details, Resources.Messages.Hk());
        var month = ValueReader.ReadText(details, Resources.Messages.iW());
        // Price precision and the single increment rule, starting at price 0, both come from the
        // reported minimum tick.
        return Task.FromResult(new ContractDetails(
            ValueReader.ToLong(ValueReader.ReadMember(contract, Resources.Messages.hq())),
            ValueReader.ReadText(details, Resources.Messages.iv()),
            securityType,
            assetClass,
            ValueReader.ReadText(contract, Resources.Messages.HG()),
            CountDecimalPlaces(minTick),
            quantity,
            new LiveBrokerPriceContract { IncrementRules = [new PriceIncrementRule(0m, minTick)] },
            contract as TwsObject ?? TwsObject.Of(),
            ValueReader.ToLong(ValueReader.ReadMember(details, Resources.Messages.iV())),
            ValueReader.ReadDecimal(details, Resources.Messages.iu()),
            DateOnly.TryParseExact(expiry, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null,
            DateOnly.TryParseExact(month, "yyyyMM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var first) ? first : null,
            ValueReader.ReadText(details, Resources.Messages.Jb())));
    }
}
