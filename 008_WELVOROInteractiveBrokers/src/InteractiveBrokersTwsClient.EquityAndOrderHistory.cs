/*
 * Reads account history and contract pricing from Interactive Brokers. Daily equity goes through a
 * lazily built REST client that only works when a base URL is configured. Order history connects,
 * requests rows from the session, and refreshes the quantity and observation time of tracked
 * broker orders whose pending order, reference and status still agree. It then saves state and
 * returns the newest matching tracked orders. Price contracts come from the contract details
 * lookup.
 */
using WELVORO.Core.LiveBroker;
using Trading;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsClient : ILiveBrokerAccountPositions,
    IInteractiveBrokersClient,
    ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource,
    ILiveBrokerExecutionFeeSource,
    ILiveBrokerMarketDataContinuitySource,
    ILiveBrokerPositionUnrealizedPnlSource,
    IInteractiveBrokersProtectedOrders,
    ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerProtectionOrderSource,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy,
    ILiveBrokerCapabilityGate,
    ILiveBrokerTradePrintStream,
    IDisposable
{
    public async Task<IReadOnlyList<LiveBrokerEquityPoint>> GetDailyEquityAsync(
        DateTime from,
        DateTime to,
        CancellationToken cancellationToken = default)
    {
        await ConnectAsync(cancellationToken).ConfigureAwait(false);
        // The check runs after connecting, so a blank or whitespace base URL still connects and
        // then throws NotSupportedException.
        if (string.IsNullOrWhiteSpace(configuration.BaseUrl))
            throw new NotSupportedException(
                Resources.Messages.EquityReportingUnavailable());

        // The lock keeps concurrent callers from each building a client. The client is created
        // once and reused by later calls. Its configuration copies the current settings plus
        // AccountCode.
        lock (stateLock)
        {
            if (client == null)
                client = new InteractiveBrokersClient(
                    new InteractiveBrokersConfiguration
                    {
                        BaseUrl = configuration.BaseUrl,
                        AccountCode = AccountCode,
                        IsDemo = configuration.IsDemo,
                        AccessToken = configuration.AccessToken,
                        SessionCookie = configuration.SessionCookie,
                        CsrfToken = configuration.CsrfToken,
                        AllowInsecureTls = configuration.AllowInsecureTls,
                        CryptoOnly = configuration.CryptoOnly
                    },
                    null,
                    null,
                    null);
        }

        // The equity points are returned exactly as the REST client produced them.
        return await client.GetDailyEquityAsync(from, to, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<ProtoOAOrder>> GetOrderHistoryAsync(
        long fromTicks,
        long toTicks,
        int count,
        CancellationToken cancellationToken)
    {
        var query = new OrderQuery
        {
            Owner = this,
            FromTicks = fromTicks,
            ToTicks = toTicks
        };
        // Arguments are validated before any connection or request, so bad input fails without
        // network work.
        ValidateVolume(query.FromTicks, query.ToTicks, count);
        await ConnectAsync(cancellationToken).ConfigureAwait(false);
        await GetOpenDealIdsAsync(cancellationToken).ConfigureAwait(false);

        var rows = await session.RequestAsync(
                Resources.Messages.AccountCode(),
                DelegateCache.Instance.CreateDefaultFlagRow,
                Resources.Messages.FromDate(),
                Resources.Messages.ToDate(),
                cancellationToken,
                null,
                true,
                null,
                60,
                null,
                true)
            .ConfigureAwait(false);

        foreach (var row in rows)
        {
            var match = new OrderMatch();
            // The second element of each row is the payload that account and reference fields are
            // read from.
            var payload = row[1];
            // Rows belonging to other accounts are ignored.
            if (ValueReader.ReadText(payload, Resources.Messages.AccountField()) != AccountCode)
                continue;

            match.Reference = ValueReader.ReadText(
                payload,
                Resources.Messages.OrderReferenceField());
            // Only the first matching pending order is used. It updates state only if a tracked
            // entry exists under the same id, carries the same reference, and passes the status
            // check.
            var order = pendingOrders.Values.FirstOrDefault(match.Matches);
            if (order is null ||
                !brokerOrdersById.TryGetValue(order.Id, out var tracked) ||
                tracked.Reference != match.Reference ||
                !MatchesOrderStatus(order, tracked))
                continue;

            // The with expression copies the tracked record and replaces only Quantity and
            // ObservedAt, stamped in UTC ticks.
            brokerOrdersById[order.Id] = tracked with
            {
                Quantity = order.Quantity,
                ObservedAt = DateTime.UtcNow.Ticks
            };
        }

        // State is saved after every row has been applied and before the result is built.
        SaveState();
        // Tracked orders are filtered by the query, sorted newest first and capped at count. For
        // example, 25 matches with count 10 yields the 10 most recent.
        return brokerOrdersById.Values
            .Where(query.Matches)
            .OrderByDescending(DelegateCache.Instance.GetOrderUpdated)
            .Take(count)
            .Select(BuildOrder)
            .ToArray();
    }

    public async Task<LiveBrokerPriceContract> GetPriceContractAsync(
        long contractId,
        CancellationToken cancellationToken)
    {
        // A null details result becomes a NotSupportedException that names the contract id.
        var details = await RequestContractDetailsAsync(contractId, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new NotSupportedException($"IB TWS contract {contractId} has an unsupported security type.");
        return details.Price;
    }
}
