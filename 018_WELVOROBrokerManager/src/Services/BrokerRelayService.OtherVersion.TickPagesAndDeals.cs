/*
 * Serves two read operations for a leased broker session: paged tick data and readable cTrader
 * deal history, each returned as a JSON node. Tick paging first checks the request against the
 * lease. It then reads the broker client's whole tick stream into memory, checking range, order
 * and size as it goes. It returns the first PageSize ticks and stores the rest under a
 * continuation token tied to the lease. Deal history chooses a cancellation token from the lease
 * lifetime and the caller, and requires the client to offer readable deal history.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Metrics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.BrokerManager.Api;
using WELVORO.BrokerManager.Licensing;
using WELVORO.BrokerManager.Relay;
using WELVORO.Core.Build;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    public async Task<JsonNode?> GetTickDataPageAsync(
        RelayLease lease,
        LiveBrokerTickDataProviderRequest request,
        CancellationToken cancellationToken)
    {
        // The comparison is ordinal, so container names that differ only in case are rejected.
        if (!string.Equals(
                request.BrokerContainerName,
                lease.BrokerContainer.ContainerName,
                StringComparison.Ordinal))
            throw new InvalidDataException(
                "The requested broker container does not match the live session's broker container.");

        if (!IsSafeExternalIdentifier(request.ExternalSymbolId))
            throw new InvalidDataException(
                "The requested broker symbol identifier is invalid.");

        if (request.FromTimestamp > request.ToTimestamp)
            throw new InvalidDataException(
                "The requested tick range start must be before or equal to the end.");

        // The caller's token goes to GetTickDataAsync, and the enumerator gets
        // CancellationToken.None. Await using disposes the cursor on every exit, including the
        // validation throws inside the loop.
        await using var cursor = _runtimeState
            .GetRequiredLeaseContext(lease.LeaseId)
            .BrokerClient
            .GetTickDataAsync(
                request.SymbolId,
                request.ExternalSymbolId,
                request.FromTimestamp,
                request.ToTimestamp,
                cancellationToken)
            .GetAsyncEnumerator(CancellationToken.None);

        var ticks = new List<(long Timestamp, long Tick)>();
        long? previousTimestamp = null;
        while (await cursor.MoveNextAsync())
        {
            var tick = cursor.Current;
            // Both range bounds are inclusive, so a tick exactly at FromTimestamp or ToTimestamp
            // is accepted.
            if (tick.Timestamp < request.FromTimestamp
                || tick.Timestamp > request.ToTimestamp)
                throw new InvalidDataException(
                    $"Stored tick timestamp {tick.Timestamp} is outside its requested chunk range [{request.FromTimestamp}, {request.ToTimestamp}].");
            // Equal consecutive timestamps pass; only a timestamp lower than the one before it
            // fails.
            if (previousTimestamp is { } previous
                && tick.Timestamp < previous)
                throw new InvalidDataException(
                    "The provider emitted tick data outside its monotonic output-timestamp order.");
            // The check runs before the add, so at most 2,000,000 ticks are held and the
            // 2,000,001st tick throws.
            if (ticks.Count == 2_000_000)
                throw new InvalidDataException(
                    $"The relay tick data provider returned more than the documented upstream fetch maximum of {2_000_000}.");

            ticks.Add((tick.Timestamp, tick.Tick));
            previousTimestamp = tick.Timestamp;
        }

        // For example, with PageSize 500 and 1,200 ticks read, this page returns 500 ticks and the
        // other 700 are copied out and stored. If PageSize is at least the count, no token is made
        // and HasMore is false.
        var boundedCount = Math.Min(request.PageSize, ticks.Count);
        var boundedTicks = new List<LiveBrokerTickDto>(boundedCount);
        for (var index = 0; index < boundedCount; index++)
            boundedTicks.Add(new LiveBrokerTickDto
            {
                Timestamp = ticks[index].Timestamp,
                Tick = ticks[index].Tick,
            });

        string? continuationToken = null;
        if (boundedCount < ticks.Count)
        {
            var remainingTicks = new (long Timestamp, long Tick)[ticks.Count - boundedCount];
            ticks.CopyTo(boundedCount, remainingTicks, 0, remainingTicks.Length);
            continuationToken = _tickDataContinuations.Store(
                lease.LeaseId,
                request,
                remainingTicks);
        }

        var response = new LiveBrokerTickDataResponse
        {
            Ticks = boundedTicks,
            HasMore = continuationToken != null,
            ContinuationToken = continuationToken,
        };

        return LiveBrokerJson.SerializeToNode(response);
    }

    public async Task<JsonNode?> GetReadableDealHistoryAsync(
        RelayLease lease,
        LiveBrokerHistoryRequest request,
        CancellationToken cancellationToken)
    {
        if (!String.Equals(lease.BrokerContainer.ProviderId,
                           LiveBrokerProviderIds.CTrader,
                           StringComparison.Ordinal))
            throw new InvalidDataException(
                "Readable cTrader deal history is not available for this broker container.");

        // The lease lifetime token is used when it can be cancelled, and otherwise the caller's
        // token. When both can be cancelled, the linked source below replaces it so that either
        // one stops the call. A null source is simply skipped by the using.
        var operationCancellationToken =
            lease.LifetimeCancellationToken.CanBeCanceled
                ? lease.LifetimeCancellationToken
                : cancellationToken;
        using var linkedCancellation =
            cancellationToken.CanBeCanceled
            && lease.LifetimeCancellationToken.CanBeCanceled
                ? CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken,
                    lease.LifetimeCancellationToken)
                : null;
        if (linkedCancellation is not null)
            operationCancellationToken = linkedCancellation.Token;

        var brokerClient = _runtimeState
            .GetRequiredLeaseContext(lease.LeaseId)
            .BrokerClient;
        // A client that lacks the readable history interface fails here, before any request is
        // sent.
        if (brokerClient is not
                ILiveBrokerReadableDealHistorySource<ProtoOADeal> readableHistory)
            throw new InvalidOperationException(
                "The cTrader broker client does not expose exact readable deal history.");

        var history = await readableHistory.GetReadableDealHistoryAsync(
            request.FromTimestamp,
            request.ToTimestamp,
            request.Limit,
            operationCancellationToken);
        // Each deal is passed through SerializeProtobuf into DealsBase64, and the unreadable
        // entries are copied across as they are.
        return LiveBrokerJson.SerializeToNode(
            new LiveBrokerReadableDealHistoryResponse
            {
                DealsBase64 = [.. history.Deals.Select(
                    SerializeProtobuf<ProtoOADeal>)],
                Unreadable = [.. history.Unreadable],
            });
    }
}
