/*
 * Small state-holding helpers used as predicates and callbacks by the TWS client. They filter
 * close orders, subscriptions, positions, execution records and account rows against captured ids,
 * account codes and timestamps. AsyncStreamStarter runs a position refresh for one request key
 * under a 90-second timeout and releases that key from ignoredRequestIds afterwards. The matchers
 * read live client state such as AccountCode and pendingOrders at call time rather than copying
 * it.
 */
using System.Collections.Concurrent;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
using Trading;

namespace WELVORO.InteractiveBrokers;

/// <summary>
/// Implements the broker seam directly against IB TWS.
/// </summary>
public sealed partial class InteractiveBrokersTwsClient : ILiveBrokerAccountPositions,
    IInteractiveBrokersClient, IDisposable, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, ILiveBrokerExecutionFeeSource, ILiveBrokerMarketDataContinuitySource,
    ILiveBrokerPositionUnrealizedPnlSource, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy,
    ILiveBrokerCapabilityGate,
    ILiveBrokerTradePrintStream
{
    private sealed partial class AsyncStreamStarter
    {
        /// <summary>
        /// Refresh failures are logged as warnings and not rethrown, so the awaiting caller never
        /// sees a fault from this method.
        /// </summary>
        internal async Task StartAsync()
        {
            try
            {
                using CancellationTokenSource cancelSource = client.CreateTimedCancellationSource(TimeSpan.FromSeconds(90));
                await client.RefreshPositionsAsync(cancelSource.Token, key).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                client.logger?.LogWarning(ex, Resources.Messages.RL(), key);
            }
            finally
            {
                // Runs on success, failure and cancellation, so the key is always removed from
                // ignoredRequestIds once the refresh attempt ends.
                client.ignoredRequestIds.TryRemove(key, out _);
            }
        }
    }

    private sealed class ConnectionState
    {
        public long? OrderIdFilter;
        public InteractiveBrokersTwsClient Client;
        public Func<LiveBrokerOwnedEntryDto, LiveBrokerOwnedEntry> EntryMapper;

        internal bool MatchesOrder(CloseOrder order)
        {
            // A null OrderIdFilter disables filtering, so every close order matches.
            if (OrderIdFilter.HasValue)
            {
                return order.CloseOrderId == OrderIdFilter.Value;
            }
            return true;
        }

        internal LiveBrokerOwnedEntry ToOwnedEntry(LiveBrokerOwnedEntryDto entry)
        {
            // A positive reported FilledVolume is used as is. At zero or below, the client's
            // filled amount for the order is converted by ToExactLong with the factor 1000000000L
            // instead.
            return new LiveBrokerOwnedEntry(
                entry.OrderId,
                entry.FilledVolume > 0L
                    ? entry.FilledVolume
                    : ToExactLong(Client.GetFilledAmount((int)entry.OrderId), 1000000000L));
        }
    }

    private sealed class WantedSymbolFilter
    {
        public long WantedSymbolId;

        internal bool MatchesWantedSymbol(ActiveSubscription subscription)
        {
            return subscription.SymbolId == WantedSymbolId;
        }
    }

    private sealed class SubscriptionIdHolder
    {
        public long TargetSymbolId;

        internal bool MatchesTargetSymbol(ActiveSubscription subscription)
        {
            return subscription.SymbolId == TargetSymbolId;
        }
    }

    private sealed class PositionIdMatcher
    {
        public long WantedPositionId;

        internal bool MatchesPositionId(ProtoOAPosition position)
        {
            return position.PositionId == WantedPositionId;
        }
    }

    private sealed class PositionIdScope
    {
        public InteractiveBrokersTwsClient Client;
        public HashSet<long> ConidSet;

        internal bool IsOwnAccountTrade(ExecutionRecord trade)
        {
            // The OrderId range check (1 to int.MaxValue) keeps the int cast below lossless, so
            // the pendingOrders lookup uses the same id. ClientId must be negative.
            return trade.SecurityType == Resources.Messages.EI()
                && trade.Account == Client.AccountCode
                && trade.ClientId < 0
                && trade.OrderId > 0L
                && trade.OrderId <= int.MaxValue
                && Client.pendingOrders.ContainsKey((int)trade.OrderId);
        }

        internal bool IsTrackedTrade(ExecutionRecord trade)
        {
            // Differs from IsOwnAccountTrade by requiring the conid to be in ConidSet and
            // deferring order matching to the client's MatchesOrder.
            return trade.SecurityType == Resources.Messages.EI()
                && trade.Account == Client.AccountCode
                && ConidSet.Contains(trade.Conid)
                && Client.MatchesOrder(trade);
        }

        internal object[] BuildRequestArgs(int requestId)
        {
            // Argument order is request id, account code, a fixed resource string, then true.
            return new object[] { requestId, Client.AccountCode, Resources.Messages.cl(), true };
        }

        internal bool MatchesAccountRow(object[] row)
        {
            // Expects the account code at index 1 and the tag at index 3, so rows need at least
            // four entries.
            if (ValueReader.ToInvariantString(row[1]) != Client.AccountCode)
            {
                return false;
            }
            string tag = ValueReader.ToInvariantString(row[3]);
            return tag == Resources.Messages.pi() || tag == Resources.Messages.pJ();
        }
    }

    private sealed class ConidGroupMatcher
    {
        public IGrouping<long, ExecutionRecord> ConidGroup;
        public PositionIdScope Filter;

        internal bool MatchesPosition(ProtoOAPosition position)
        {
            // Positions are matched by comparing PositionId with the group's conid key.
            return position.PositionId == ConidGroup.Key;
        }
    }

    private sealed class GroupState
    {
        public long MinTimestamp;
        public ConidGroupMatcher Group;

        internal bool IsUnclaimedRecentTrade(ExecutionRecord trade)
        {
            // Selects trades on the group's conid and account at or after MinTimestamp (inclusive)
            // that the client's MatchesOrder rejects, i.e. executions not attributed to a matched
            // order.
            return trade.Conid == Group.ConidGroup.Key
                && trade.SecurityType == Resources.Messages.EI()
                && trade.Account == Group.Filter.Client.AccountCode
                && trade.Timestamp >= MinTimestamp
                && !Group.Filter.Client.MatchesOrder(trade);
        }
    }
}
