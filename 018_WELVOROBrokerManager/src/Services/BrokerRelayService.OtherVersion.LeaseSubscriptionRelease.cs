/*
 * Releases a lease's market-data subscriptions and recovers a broker connection after a failed
 * request. The release step copies the lease's subscription ids under the connection's SyncRoot
 * lock. It sends the upstream unsubscribes with that lock released, then takes the lock again to
 * drop the lease's local references. Recovery runs only for upstream connection failures that name
 * a target connection, and it defers to a reconnect that is already pending.
 */
using WELVORO.Core.LiveBroker;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    private async Task<Exception?> ReleaseLeaseSubscriptionsAsync(BrokerConnection connection, string leaseToken, CancellationToken cancellationToken)
    {
        // Only the first upstream failure is returned; later ones are only logged, so teardown
        // continues across every kind.
        Exception? firstError = null;

        foreach (var kind in Enum.GetValues<RelayMarketDataKind>())
        {
            var state = GetSubscriptionState(connection, kind);
            List<long> subscriptionIds;
            List<(long SubscriptionId, int ReleaseCount)> upstreamReleases;

            lock (connection.SyncRoot)
            {
                if (!state.ByLease.TryGetValue(leaseToken, out var leaseSubscriptions))
                    continue;

                // The ids are copied into lists so they can still be used after the lock is
                // released for the awaits below.
                subscriptionIds = leaseSubscriptions.Keys.ToList();
                upstreamReleases = subscriptionIds
                    .Where(subscriptionId => ShouldReleaseUpstream(state, subscriptionId))
                    .Select(subscriptionId => (subscriptionId, GetUpstreamReleaseCount(state, subscriptionId)))
                    .ToList();
            }

            foreach (var (subscriptionId, releaseCount) in upstreamReleases)
            {
                // One subscription can need several upstream unsubscribes; a release count of 2
                // sends two requests.
                for (var attempt = 0; attempt < releaseCount; attempt++)
                {
                    try
                    {
                        await UnsubscribeUpstreamAsync(connection.BrokerClient, kind, subscriptionId, cancellationToken);
                    }
                    catch (Exception exception)
                    {
                        firstError ??= exception;
                        _logger.LogDebug(
                            exception,
                            "{Kind} {SubscriptionId} {BrokerKey} {LeaseToken}",
                            DescribeKind(kind),
                            subscriptionId,
                            connection.Key,
                            leaseToken);
                        // Stops the retries for this subscription only; the other subscriptions
                        // and kinds are still released.
                        break;
                    }
                }
            }

            lock (connection.SyncRoot)
            {
                // Local references are removed even when an upstream unsubscribe failed.
                foreach (var subscriptionId in subscriptionIds)
                    RemoveLeaseReference(state, leaseToken, subscriptionId);

                state.ByLease.Remove(leaseToken);
            }
        }

        connection.MarketDataFanout?.RemoveLease(leaseToken);
        return firstError;
    }

    private async Task RecoverAfterFailedRequestAsync(
        Exception error,
        (BrokerConnection Connection, long? SubscriptionId)? target,
        LiveBrokerWsRequest request)
    {
        if (!IsUpstreamConnectionFailure(error))
            return;

        if (!target.HasValue)
            return;

        var (connection, subscriptionId) = target.Value;

        if (IsReconnectPending(connection))
        {
            _logger.LogInformation("{BrokerKey} {Operation} {Error}", connection.Key, request.Operation, error.Message);
            return;
        }

        try
        {
            // Failures during recovery are logged here rather than passed to the caller.
            await RecoverUpstreamAsync(connection, error, subscriptionId, true);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "{BrokerKey} {Operation}", connection.Key, request.Operation);
        }
    }
}
