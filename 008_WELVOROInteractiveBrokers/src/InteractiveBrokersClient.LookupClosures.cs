/*
 * Nested helper classes for the broker client. CloseExitAsync polls an exit order until it leaves
 * the accepted state. It then replays that order's executions into the client and reports an
 * OwnedExitClose outcome. If the wait runs out with fill evidence but no execution list, it
 * records the order as in flight and throws. It reads and updates the client's cancelledOrders,
 * closedOrders, clientIdsByOrderId and orderLinkStore. The other classes hold captured values for
 * predicates, mappers and JSON lookups: filters by order id, symbol, close order and time range,
 * volume reduction, and single-name property reads.
 */
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using OpenAPI.Net;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    private sealed partial class ExitCloseContext
    {
        /// <summary>
        /// Polls the order identified by OrderKey. It leaves ExistingOrder and, when executions
        /// exist, ExecutionEvent set for the caller.
        /// </summary>
        internal async Task<OwnedExitClose> CloseExitAsync(CancellationToken cancellationToken)
        {
            InteractiveBrokersClient client = this.PlanMatcher.Client;
            // The deadline is fixed once, so the total wait is bounded by CloseFillWait no matter
            // how long each request takes.
            DateTime deadline = DateTime.UtcNow + client.CloseFillWait;
            while (DateTime.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // ExistingOrder is refreshed on every pass, and its last value decides the outcome
                // after the loop.
                this.ExistingOrder = await client.GetOrderAsync(this.OrderKey, cancellationToken).ConfigureAwait(false);
                // An accepted order is still working, so polling continues. A null result also
                // keeps polling.
                if (this.ExistingOrder != null && this.ExistingOrder.OrderStatus != ProtoOAOrderStatus.OrderStatusAccepted)
                {
                    IReadOnlyList<ProtoOAExecutionEvent>? deals = await client.GetOrderExecutionsAsync(this.ExistingOrder, cancellationToken).ConfigureAwait(false);
                    // A null execution list is treated as not yet available and keeps the loop
                    // going.
                    if (deals != null)
                    {
                        client.cancelledOrders[this.OrderKey] = 0;
                        client.closedOrders.TryRemove(this.OrderKey, out _);
                        // Every deal except the last goes through ProcessExecution; the last is
                        // kept in ExecutionEvent instead. With three deals, the first two are
                        // processed and the third is stored. With none, Take(-1) yields nothing
                        // and ExecutionEvent stays unchanged.
                        foreach (ProtoOAExecutionEvent fill in deals.Take(deals.Count - 1))
                            client.ProcessExecution(fill);
                        if (deals.Count > 0)
                            this.ExecutionEvent = deals[deals.Count - 1];
                        // A filled status or any executed volume counts as Filled, so a cancelled
                        // order with a partial fill still reports Filled.
                        return this.ExistingOrder.OrderStatus == ProtoOAOrderStatus.OrderStatusFilled || client.GetExecutedVolume(this.OrderKey) > 0
                            ? OwnedExitClose.Filled
                            : OwnedExitClose.EndedWithoutFill;
                    }
                }
                // Waits 250 ms between polls. A cancellation during the delay throws instead of
                // returning.
                await Task.Delay(250, cancellationToken).ConfigureAwait(false);
            }
            // After the deadline, an unknown or still-accepted order is reported as Working rather
            // than failed.
            if (this.ExistingOrder == null || this.ExistingOrder.OrderStatus == ProtoOAOrderStatus.OrderStatusAccepted)
                return OwnedExitClose.Working;
            if (this.ExistingOrder.OrderStatus != ProtoOAOrderStatus.OrderStatusFilled && client.GetExecutedVolume(this.OrderKey) <= 0)
                return OwnedExitClose.EndedWithoutFill;
            // Reaching here means the order left the accepted state with fill evidence, but no
            // execution list was obtained. The id falls back to a prefix plus the order key when
            // none was recorded.
            string clientOrderId = client.clientIdsByOrderId.GetValueOrDefault(this.OrderKey) ?? $"{Resources.Messages.qy()}{this.OrderKey}";
            client.orderLinkStore.UpsertInFlight(clientOrderId, this.PlanMatcher.Plan.SymbolId, Resources.Messages.ET(), this.OrderKey);
            throw new LiveBrokerMutationIndeterminateException(
                $"{Resources.Messages.qZ()}{this.OrderKey}{Resources.Messages.qz()}");
        }
    }

    private sealed class ExitSymbolFilter
    {
        public HashSet<long> OpenOrderIds = null!;

        internal bool IsWorkingOrder(LiveBrokerOwnedEntry entry)
        {
            // An entry counts as working once it has any filled volume, even if its order id is no
            // longer among the open orders.
            return entry.FilledVolume > 0L || this.OpenOrderIds.Contains(entry.OrderId);
        }
    }

    private sealed class AmountTotals
    {
        public long ReducedVolume;

        internal global::Trading.ReplacementOrder ReduceVolume(global::Trading.ReplacementOrder order)
        {
            // Subtracts the reduced volume and clamps at zero. Volume 100 with 30 reduced gives
            // 70; with 150 reduced it gives 0, never negative.
            return new global::Trading.ReplacementOrder(order.Role, order.Price, Math.Max(0L, order.Volume - this.ReducedVolume));
        }
    }

    private sealed class AccountSnapshot
    {
        public long? CloseOrderIdFilter;
        public InteractiveBrokersClient Owner = null!;
        public Func<LiveBrokerOwnedEntryDto, LiveBrokerOwnedEntry> EntryFactory = null!;

        internal bool IsCloseOrderMatch(global::Trading.CloseOrder closeOrder)
        {
            // A null filter matches every close order.
            return !this.CloseOrderIdFilter.HasValue || closeOrder.CloseOrderId == this.CloseOrderIdFilter.Value;
        }

        internal LiveBrokerOwnedEntry ToOwnedEntry(LiveBrokerOwnedEntryDto dto)
        {
            // A positive volume from the DTO wins. Zero or negative falls back to the client's
            // executed volume for that order.
            return new LiveBrokerOwnedEntry(dto.OrderId, dto.FilledVolume > 0L ? dto.FilledVolume : this.Owner.GetExecutedVolume(dto.OrderId));
        }
    }

    private sealed class UnresolvedSymbolFilter
    {
        public long? SymbolFilter;

        internal bool IsUnresolvedSymbolMatch(global::Trading.OrderOwnership request)
        {
            // Only unresolved requests pass; a null SymbolFilter accepts any symbol.
            return request.Unresolved && (!this.SymbolFilter.HasValue || request.SymbolId == this.SymbolFilter.Value);
        }
    }

    private sealed class SymbolValueMatcher
    {
        public string SymbolValue = null!;

        internal bool MatchesSymbolValue(KeyValuePair<long, string> pair)
        {
            return pair.Value == this.SymbolValue;
        }
    }

    private sealed class JsonOptionalStringLookup
    {
        public JsonElement Document;

        internal string ReadString(string name)
        {
            return ReadOptionalString(this.Document, new[] { name });
        }
    }

    private sealed class ActionRunner
    {
        public Action? Callback;
        public bool IsCallbackArmed;
        public bool IsEnabled;

        /// <summary>
        /// Runs the callback synchronously and returns a completed task. A null callback does
        /// nothing, and the token is not consulted.
        /// </summary>
        internal Task RunCallback(CancellationToken cancellationToken)
        {
            this.Callback?.Invoke();
            return Task.CompletedTask;
        }
    }

    private sealed class AccountKeyMatcher
    {
        public bool IsPrimaryKeyArmed;
        public bool IsSecondaryKeyArmed;
        public bool IsTertiaryKeyArmed;
        public ActionRunner CallbackRunner = null!;

        internal bool MatchesAccountKey(string key)
        {
            // Each key requires a different set of flags. The first key needs the runner armed and
            // both primary and secondary flags. The second needs only IsEnabled. The third needs
            // IsEnabled and the tertiary flag.
            return (key == Resources.Messages.Mj() && this.CallbackRunner.IsCallbackArmed && this.IsPrimaryKeyArmed && this.IsSecondaryKeyArmed)
                || (key == Resources.Messages.MK() && this.CallbackRunner.IsEnabled)
                || (key == Resources.Messages.Mk() && this.CallbackRunner.IsEnabled && this.IsTertiaryKeyArmed);
        }
    }

    private sealed class EquityRangeFilter
    {
        public DateTime FromUtc;
        public DateTime ToUtc;

        internal bool IsInEquityRange(LiveBrokerEquityPoint point)
        {
            // Both bounds are inclusive, so points exactly at FromUtc or ToUtc are kept.
            return point.TimeUtc >= this.FromUtc && point.TimeUtc <= this.ToUtc;
        }
    }

    private sealed class ElementsRequestContext
    {
        public InteractiveBrokersClient Owner = null!;
        public CancellationToken CancellationToken;

        internal async Task<JsonElement[]> FetchJsonArrayAsync()
        {
            using JsonDocument document = await this.Owner.SendDocumentRequestAsync(HttpMethod.Get, Resources.Messages.RA(), null, this.CancellationToken);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException(Resources.Messages.Ra());
            // Each element is cloned because the document is disposed when this method returns,
            // and elements of a disposed document cannot be read.
            return root.EnumerateArray().Select(element => element.Clone()).ToArray();
        }
    }

    private sealed class ElementRecord
    {
        public JsonElement Element;

        internal string? GetStringProperty(string name)
        {
            // A missing property or a non-string value both give null.
            if (this.Element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String)
                return value.GetString();
            return null;
        }
    }

    private sealed class JsonStringLookup
    {
        public JsonElement Element;

        internal string LookupString(string name)
        {
            return ReadStringProperty(this.Element, true, new[] { name });
        }
    }

    private sealed class JsonDecimalLookup
    {
        public JsonElement Element;

        internal decimal? LookupDecimal(string name)
        {
            return ReadRequiredDecimal(this.Element, new[] { name });
        }
    }

    private sealed class ExecutionState
    {
        public (long, bool) PreviousTimestamp;

        internal bool HasTimestampChanged((long, bool) value)
        {
            // Without the flag, values are compared after integer division by 1000. So 12345
            // against a previous 12999 gives 12 and 12, which counts as unchanged. With the flag
            // set, any difference counts.
            if (!value.Item2)
                return value.Item1 / 1000L != this.PreviousTimestamp.Item1 / 1000L;
            return value.Item1 != this.PreviousTimestamp.Item1;
        }
    }

    private sealed partial class ContractFetchState
    {
        public JsonElement Element;
        public PositionSnapshot Contract = null!;
        public decimal Fallback;

        /// <summary>
        /// Wraps the single name in an array for the shared multi-name decimal reader.
        /// </summary>
        internal decimal? LookupNullableDecimal(string name)
        {
            return ReadRequiredDecimal(this.Element, new[] { name });
        }
    }
}
