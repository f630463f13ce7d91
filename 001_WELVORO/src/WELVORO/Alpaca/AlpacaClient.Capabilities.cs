/*
 * Keeps a capped table of protection states keyed by string, plus a recency list that mirrors its
 * keys, and decides which broker capabilities this client offers. Every change to the table and
 * the list happens under sessionLock, so both always hold the same set of keys. Crypto mode
 * switches off latest quotes, protection amend and resize, and the protection interfaces.
 * Exit-order lookup loads the order index and then filters the candidate ids through it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using WELVORO.Data;
using OpenAPI.Net;

namespace WELVORO.Alpaca
{
    public sealed partial class AlpacaClient : WELVORO.Core.LiveBroker.ILiveBrokerReadableDealHistorySource<ProtoOADeal>, WELVORO.Core.LiveBroker.ILiveBrokerAccountValuesSource, WELVORO.Core.LiveBroker.ILiveBrokerEquityHistorySource, IDisposable, WELVORO.Core.LiveBroker.ILiveBrokerMinuteBarStream, WELVORO.Core.LiveBroker.ILiveBrokerMarketDataContinuitySource, WELVORO.Core.LiveBroker.ILiveBrokerLatestQuoteSource, WELVORO.Core.LiveBroker.ILiveBrokerCapabilityGate, WELVORO.Core.LiveBroker.ILiveBrokerPositionProtectionCapabilities, WELVORO.Core.LiveBroker.ILiveBrokerNativeProtectionExecutionSource, WELVORO.Core.LiveBroker.ILiveBrokerProtectionOrderSource, WELVORO.Core.LiveBroker.ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, WELVORO.Core.LiveBroker.ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, WELVORO.Core.LiveBroker.ILiveBrokerOwnedExitOrderProbe, WELVORO.Core.LiveBroker.ILiveBrokerProtectionResizePolicy
    {
        /// <summary>
        /// Non-tradable assets are rejected before the status is read; tradable ones must also have
        /// a status equal to a resource text, ignoring case.
        /// </summary>
        private static bool IsActiveAsset(AssetInfo asset)
        {
            if (!asset.Tradable)
                return false;
            return string.Equals(asset.Status, Resources.Messages.Cu(), StringComparison.OrdinalIgnoreCase);
        }

        public bool SupportsLatestQuote => !UseCrypto;

        /// <summary>
        /// Registers a state for the key and appends the key to the recency list.
        /// Fails when the key is already registered or the capacity is reached.
        /// </summary>
        private void AddSubscription(string key, ProtectionState state)
        {
            // This flag records the overflow under the lock, so logging and throwing happen only
            // after sessionLock has been released.
            bool capacityExceeded = false;
            object gate = sessionLock;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(gate, ref lockTaken);
                // A key that is already registered is an error; the existing state is never
                // replaced.
                if (orderNotesByOrderId.ContainsKey(key))
                    throw new InvalidOperationException(Resources.Messages.CV() + key + Resources.Messages.I());
                // The cap is 1024: with 1024 keys tracked, the next add is refused and nothing is
                // evicted, even though a recency list exists.
                if (orderNotesByOrderId.Count >= 1024)
                {
                    capacityExceeded = true;
                }
                else
                {
                    // This TryAdd would only fail if the key appeared between the check above and
                    // here, and it reports the same error as a duplicate.
                    if (!orderNotesByOrderId.TryAdd(key, state))
                        throw new InvalidOperationException(Resources.Messages.CV() + key + Resources.Messages.I());
                    // The node is stored beside the key so that ForgetRecentKey can unlink it from
                    // lruOrder directly, without searching the list.
                    keyNodes.Add(key, lruOrder.AddLast(key));
                }
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(gate);
            }

            if (!capacityExceeded)
                return;

            // The text is two resource literals around the number 1024, followed by one more
            // resource text; the same string is logged and thrown.
            var message = new DefaultInterpolatedStringHandler(55, 1);
            message.AppendLiteral(Resources.Messages.Cv());
            message.AppendFormatted<int>(1024);
            message.AppendLiteral(Resources.Messages.CW());
            string failure = message.ToStringAndClear() + Resources.Messages.Cw();
            LogFailure(Resources.Messages.CX(), failure, null);
            throw new InvalidOperationException(failure);
        }

        /// <summary>
        /// Removes the key's state. Returns whether a tracked state was removed.
        /// </summary>
        private bool TryRemoveSubscription(string key, out ProtectionState state)
        {
            object gate = sessionLock;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(gate, ref lockTaken);
                // When the key is missing, state is left at its default and the recency list is
                // not touched.
                if (!orderNotesByOrderId.TryRemove(key, out state))
                    return false;
                // Keeps keyNodes and lruOrder in step with the table; this must run inside the
                // same lock as the table removal.
                ForgetRecentKey(key);
                return true;
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(gate);
            }
        }

        /// <summary>
        /// Removes the key's state only while it still equals the expected state.
        /// </summary>
        private bool RemoveSubscriptionIfMatches(string key, ProtectionState expected)
        {
            object gate = sessionLock;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(gate, ref lockTaken);
                // Removes nothing when another call has already replaced or removed the state this
                // caller saw earlier, so a stale caller cannot drop a newer state.
                if (!orderNotesByOrderId.TryGetValue(key, out ProtectionState current) || current != expected)
                    return false;
                if (!orderNotesByOrderId.TryRemove(key, out _))
                    return false;
                ForgetRecentKey(key);
                return true;
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(gate);
            }
        }

        /// <summary>Removes the key's node from the recency list.</summary>
        private void ForgetRecentKey(string key)
        {
            // A missing node means the table and the recency list have drifted apart, so this
            // throws instead of ignoring it.
            if (!keyNodes.Remove(key, out LinkedListNode<string> node))
                throw new InvalidOperationException(Resources.Messages.Cx());
            lruOrder.Remove(node);
        }

        public System.TimeSpan CloseFillWait
        {
            // Stored and returned as is, with no range check on the value.
            get => closeFillWaitDuration;
            set => closeFillWaitDuration = value;
        }

        public bool SupportsAmendPositionProtection => !UseCrypto;

        public bool ResizeProtectionAfterOutsideTrade
        {
            // Reads false in crypto mode whatever the stored flag holds; the flag is changed only
            // through SetResizeProtectionAfterOutsideTradeAsync.
            get => !UseCrypto && resizeProtectionAfterOutsideTrade;
        }

        public bool SupportsCapability(System.Type capabilityInterface)
        {
            System.ArgumentNullException.ThrowIfNull(capabilityInterface, Resources.Messages.CY());
            // In crypto mode these seven interfaces are reported unsupported even though the class
            // implements them. Any other type is answered by IsInstanceOfType; for example,
            // ILiveBrokerLatestQuoteSource returns true in both modes.
            if (UseCrypto
                && (capabilityInterface == typeof(WELVORO.Core.LiveBroker.ILiveBrokerPositionProtectionCapabilities)
                    || capabilityInterface == typeof(WELVORO.Core.LiveBroker.ILiveBrokerNativeProtectionExecutionSource)
                    || capabilityInterface == typeof(WELVORO.Core.LiveBroker.ILiveBrokerProtectionOrderSource)
                    || capabilityInterface == typeof(WELVORO.Core.LiveBroker.ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>)
                    || capabilityInterface == typeof(WELVORO.Core.LiveBroker.ILiveBrokerOwnedExitOrderProbe)
                    || capabilityInterface == typeof(WELVORO.Core.LiveBroker.ILiveBrokerProtectionResizePolicy)
                    || capabilityInterface == typeof(WELVORO.Core.LiveBroker.ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>)))
                return false;
            return capabilityInterface.IsInstanceOfType(this);
        }

        public System.Threading.Tasks.Task SetResizeProtectionAfterOutsideTradeAsync(
            bool enabled,
            System.Threading.CancellationToken cancellationToken = default)
        {
            // Crypto mode throws a NotSupportedException marked as not sent and leaves the flag
            // unchanged; the cancellation token is not used.
            if (UseCrypto)
                throw WELVORO.Core.LiveBroker.LiveBrokerExceptionData.MarkSubmissionNotSent<NotSupportedException>(
                    new NotSupportedException(Resources.Messages.Cy()));
            resizeProtectionAfterOutsideTrade = enabled;
            return System.Threading.Tasks.Task.CompletedTask;
        }

        public System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyCollection<long>> FindOwnExitOrdersAsync(
            long symbolId,
            System.Collections.Generic.IReadOnlyList<long> candidateOrderIds,
            System.Threading.CancellationToken cancellationToken = default)
        {
            System.ArgumentNullException.ThrowIfNull(candidateOrderIds, Resources.Messages.CZ());
            // An empty candidate list or crypto mode returns an empty result without loading the
            // order index.
            if (!UseCrypto && candidateOrderIds.Count != 0)
            {
                // The index is loaded before the query so GetUnlinkedOrderIds can filter against
                // it; the task is already complete when it is returned.
                orderIndex.Load();
                return System.Threading.Tasks.Task.FromResult<System.Collections.Generic.IReadOnlyCollection<long>>(
                    orderIndex.GetUnlinkedOrderIds(symbolId, candidateOrderIds));
            }
            return System.Threading.Tasks.Task.FromResult<System.Collections.Generic.IReadOnlyCollection<long>>(
                Array.Empty<long>());
        }
    }
}
