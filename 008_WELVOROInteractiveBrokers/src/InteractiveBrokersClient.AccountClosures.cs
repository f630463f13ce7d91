/*
 * Nested helper classes of the broker client each carry state in public fields, set after a
 * parameterless constructor, and expose one method that uses it. Some are predicates that match
 * positions, orders or symbols against stored values. Others raise an int to a stored floor, or
 * start the client's LogoutAsync or ShutdownAsync with a stored token. One checks a position's
 * multiplier against a contract, and one marks an owned order resolved and persists it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using WELVORO.Core.Models;
using WELVORO.Core.LiveBroker;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource,
    IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionUnrealizedPnlSource
    , ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerProtectionOrderSource,
    ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerExecutionFeeSource
    , ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>
    , ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>
    , ILiveBrokerOwnedExitOrderProbe
    , ILiveBrokerProtectionResizePolicy
    , ILiveBrokerCapabilityGate {

    private sealed partial class ContractFetchState
    {
        /// <summary>
        /// The key argument is never read; the result depends only on existing, Contract and
        /// Fallback.
        /// </summary>
        internal PositionSnapshot AdjustForMultiplier(long key, PositionSnapshot existing)
        {
            // Only an index position with Contract's sec type and currency gets Fallback, and
            // only if it has no multiplier or already has Fallback. Any other position throws, so
            // a conflicting multiplier is never overwritten.
            if (existing.AssetClass == AssetClass.CFD
                && string.Equals(existing.SecType, Contract.SecType, StringComparison.OrdinalIgnoreCase)
                && existing.Currency == Contract.Currency
                && (!existing.ContractMultiplier.HasValue
                    || existing.ContractMultiplier.GetValueOrDefault() == Fallback))
            {
                // The multiplier is set on a copy, and that copy is returned instead of existing.
                return existing with { ContractMultiplier = Fallback };
            }
            throw new InteractiveBrokersApiException(
                "No unique unresolved index instrument matches the requested exposure",
                null,
                null);
        }
    }
    private sealed class AccountPositionRequest
    {
        public long PositionId10;
        public AccountPositionRequest()
        {
        }
        /// <summary>
        /// Matching is by PositionId equality with PositionId10 alone; no other position field is
        /// compared.
        /// </summary>
        internal bool MatchesPositionId(ProtoOAPosition
 position) => position.PositionId == 
        PositionId10;
    }
    private sealed class MinimumQuantityClamp
    {
        public int MinimumQuantity;
        public MinimumQuantityClamp()
        {
        }
        /// <summary>
        /// The key is ignored and the larger value wins: existing 3 with MinimumQuantity 5 gives 5,
        /// while existing 7 stays 7.
        /// </summary>
        internal int ClampToMinimum(long key, int
        existing) => Math.
            Max(existing, MinimumQuantity);
    }
    private sealed class AccountRefreshRequest
    {
        public InteractiveBrokersClient Client;
        public CancellationToken CancelToken;
        public AccountRefreshRequest
 () {
        }
        /// <summary>
        /// Returns the task from Client.LogoutAsync with the stored token, so Client and
        /// CancelToken must be set before this is called.
        /// </summary>
        internal Task LoadAccountTask() =>
            Client.LogoutAsync(CancelToken);
    }
    private sealed class AccountValuesRequest
    {
        public InteractiveBrokersClient BrokerClient;
        public System.Threading.CancellationToken Cancellation;
        public AccountValuesRequest
 () {
        }
        /// <summary>
        /// Returns the task from BrokerClient.ShutdownAsync with the stored token, so both fields
        /// must be assigned first.
        /// </summary>
        internal Task LoadAccountValuesTask() =>
            BrokerClient.ShutdownAsync(Cancellation);
    }
    private sealed class AccountSession
{
        public ContractRequest Spec;
        public string
 Ticker;
        public Func<PositionSnapshot,
        bool
> Predicate;
        public AccountSession()
{
        }
        internal bool MatchesSymbol(
    PositionSnapshot snapshot)
{
        // All three tests must pass: sec type ignoring case, exact asset class, and the normalized
        // DisplayTicker against Ticker ignoring case. Ticker itself is compared as stored, without
        // normalization.
        if (string.Equals(snapshot.SecType, Spec.SecType, StringComparison.OrdinalIgnoreCase) && snapshot.AssetClass == Spec.AssetClass && string.Equals(InteractiveBrokersClient.NormalizeSymbolKey(snapshot.DisplayTicker), Ticker, StringComparison.OrdinalIgnoreCase)) {

            return true;

        }
        return false;
    }
    }
    private sealed class OrderRequestContext
    {
        public long? NativeId;
        public string
 ClientId;
        public OrderRequestContext()
        {
        }
        internal bool
        MatchesOrder(global::Trading.OrderOwnership order)
        {
            // The native id is tested first, and reading NativeId.Value throws
            // InvalidOperationException when NativeId is null, so it must always be set.
            if (order.NativeOrderId == NativeId.Value) {

                return true;
            }
            // The client id is a fallback only when it holds non-whitespace text; a blank ClientId
            // never matches.
            if (string.IsNullOrWhiteSpace
 (ClientId))
 {

                return false;
            }
            return order.ClientOrderId == ClientId;
        }
    }
    private sealed class
        MinimumValueClamp
    {
        public int MinimumValue;
        public MinimumValueClamp()
        {
        }
        /// <summary>
        /// The key is ignored: existing 2 with MinimumValue 4 returns 4, and existing 9 returns 9.
        /// </summary>
        internal int ClampToMinimumValue(
 long key, int
            existing) => Math.Max(existing, MinimumValue);
    }
private sealed class ClientContext
        {
        public Action Callback;


        public InteractiveBrokersClient Client;
        public bool
        Signaled;


        public global::Trading.OrderOwnership Order;




        public string OrderKey;
        public ClientContext()
        {
        }
        internal void Signal()
        {


            // The flag is set before the callback runs, so the callback already sees Signaled as
            // true; with no callback only the flag changes.
            Signaled = true;
            Callback?.Invoke();
        }


        internal async Task SubmitPendingOrderAsync()
        {
            // A copy is made with Unresolved cleared; the Order field keeps its original value.
            global::Trading.OrderOwnership order = Order with { Unresolved = false };
            // The save uses CancellationToken.None, so it cannot be cancelled. The map update and
            // the in-flight removal run only after it completes, so a save that throws leaves both
            // untouched.
            await Client.ownershipStore.SaveAsync(order, CancellationToken.None);
            Client.positionsByKey[OrderKey] = order;
            Client.orderLinkStore.RemoveInFlight(OrderKey);
        }
    }
}
