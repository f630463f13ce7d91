/*
 * Serves order cancellation, simulation reset, paged trendbar history and tick-data replay for one
 * broker account. Each method first gets an instance and session from AcquireProtoInstance, then
 * hands its broker call to ExecuteWithReconnectRetryAsync as a delegate that receives an
 * operation-scoped token, along with the caller's onReconnected callback. Results are returned as
 * JSON nodes, with protobuf messages carried as base64 strings. The trendbar and tick methods
 * share a finally step: while holding the instance's Lifecycle semaphore, they reset
 * RequestCapabilityAnnouncements from 1 to 0, but only if the instance is neither stopping nor
 * disposed.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using WELVORO.Core.LiveBroker;
using Google.Protobuf;
using OpenApi;
using Microsoft.Extensions.Options;
using System.Text.Json.Nodes;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    public async Task<JsonNode> CancelOrderAsync(
        string brokerType,
        string accountKey,
        LiveBrokerCancelOrderRequest request,
        CancellationToken cancellationToken,
        Action onReconnected)
    {
        // The instance and session are fetched once, outside the retry wrapper, and the same pair
        // is passed to it and captured by the delegate.
        var (instance, session) =
            AcquireProtoInstance(brokerType, accountKey);

        // RequireRequest runs before any broker call, so a missing request fails without
        // contacting the broker.
        var cancelRequest =
            RequireRequest(request, "CancelOrder");

        var operation = await ExecuteWithReconnectRetryAsync(
            brokerType,
            instance,
            session,
            "CancelOrder",
            cancellationToken,
            operationToken =>
                session.BrokerClient.CancelOrderAsync(
                    cancelRequest.OrderId,
                    operationToken),
            onReconnected);

        // Only reached when the cancel call returned normally; if it throws,
        // CompleteSessionOperation is skipped.
        CompleteSessionOperation(session);

        // The broker's response message is not turned into JSON fields; it is passed back as
        // base64-encoded protobuf bytes inside LiveBrokerProtoPayload.
        return LiveBrokerJson.SerializeToNode(
            new LiveBrokerProtoPayload
            {
                DataBase64 =
                    EncodeProtoBase64(operation)
            });
    }

    public async Task ResetSimulationStateAsync(
        string brokerType,
        string accountKey,
        CancellationToken cancellationToken,
        Action onReconnected)
    {
        var (instance, session) =
            AcquireProtoInstance(brokerType, accountKey);

        // The reset call returns nothing this method uses; its purpose is its effect on the broker
        // side.
        await ExecuteWithReconnectRetryAsync(
            brokerType,
            instance,
            session,
            "ResetSimulationState",
            cancellationToken,
            operationToken =>
                session.BrokerClient.ResetSimulationStateAsync(
                    operationToken),
            onReconnected);

        // The price feed is reset only after the broker reset succeeded; if
        // ExecuteWithReconnectRetryAsync throws, neither this step nor the log line runs.
        await ResetPriceFeedAsync(brokerType);

        _logger.LogInformation(
            "BROKER_MANAGER_SIMULATION_RESET | broker_type={BrokerType}",
            brokerType);
    }

    public async Task<JsonNode> GetTrendbarsAsync(
        string brokerType,
        string accountKey,
        LiveBrokerTrendbarsRequest request,
        CancellationToken cancellationToken,
        Action onReconnected)
    {
        var (instance, session) =
            AcquireProtoInstance(brokerType, accountKey);

        try
        {
            // The period is resolved once, before the retry wrapper, so every retry attempt
            // requests the same period.
            var preferredPeriod =
                await GetPreferredTrendbarPeriodAsync(
                    instance,
                    request.Period,
                    cancellationToken);

            return await ExecuteWithReconnectRetryAsync(
                brokerType,
                instance,
                session,
                "GetTrendbars",
                cancellationToken,
                async operationCancellationToken =>
                {
                    // The list's initial capacity is the page size, since at most PageSize bars
                    // are added.
                    var trendbars =
                        new List<string>(request.PageSize);

                    long? newestTimestamp = null;
                    long? lastAddedTimestamp = null;
                    long? resolvedNextFromTimestamp = null;
                    var hasMore = false;

                    var trendbarStream =
                        session.BrokerClient.GetTrendbarsAsync(
                            request.SymbolId,
                            preferredPeriod,
                            request.FromTimestamp,
                            request.ToTimestamp,
                            operationCancellationToken);

                    var trendbarEnumerator =
                        trendbarStream.GetAsyncEnumerator();

                    await using (trendbarEnumerator)
                    {
                        while (await trendbarEnumerator.MoveNextAsync())
                        {
                            var trendbar =
                                trendbarEnumerator.Current;

                            // Bar times arrive in whole minutes and are converted to milliseconds
                            // to match the request bounds; for example, 28,000,000 minutes becomes
                            // 1,680,000,000,000 ms. Because the multiplication is checked, a value
                            // that overflows long throws OverflowException instead of wrapping.
                            var timestamp =
                                checked(
                                    (long)trendbar.UtcTimestampInMinutes
                                    * 60_000L);

                            // Bars earlier than FromTimestamp are dropped silently, not treated as
                            // errors.
                            if (timestamp < request.FromTimestamp)
                            {
                                continue;
                            }

                            // A bar later than ToTimestamp aborts the whole request; the bounds
                            // are inclusive, so a bar exactly at ToTimestamp is accepted.
                            if (timestamp > request.ToTimestamp)
                            {
                                throw new InvalidDataException(
                                    $"LIVE_BROKER_INVALID_TRENDBAR_ORDER " +
                                    $"| unexpected_future_timestamp=true " +
                                    $"| received_timestamp={timestamp} " +
                                    $"| request_from={request.FromTimestamp} " +
                                    $"| request_to={request.ToTimestamp}");
                            }

                            // Each bar that passes the range checks must be strictly later than
                            // the one before it; equal or earlier timestamps throw. This check
                            // runs before the page-full test, so the extra bar that ends a page is
                            // validated too.
                            if (newestTimestamp.HasValue &&
                                timestamp <= newestTimestamp.Value)
                            {
                                throw new InvalidDataException(
                                    "LIVE_BROKER_INVALID_TRENDBAR_ORDER " +
                                    "| expected_descending_timestamps=true");
                            }

                            newestTimestamp = timestamp;

                            // The page is full only when one more in-range bar arrives after
                            // PageSize bars have been added. That extra bar is not kept; it only
                            // proves more data exists. If the stream ends at exactly PageSize
                            // bars, hasMore stays false.
                            if (trendbars.Count ==
                                request.PageSize)
                            {
                                hasMore = true;

                                break;
                            }

                            trendbars.Add(
                                EncodeProtoBase64(trendbar));

                            lastAddedTimestamp = timestamp;
                        }
                    }

                    if (hasMore)
                    {
                        // The next page starts 1 ms after the last bar returned. For example, with
                        // PageSize 2 and bars at 60000, 120000 and 180000, the first two are
                        // returned, the third sets hasMore, and NextFromTimestamp is 120001.
                        resolvedNextFromTimestamp =
                            checked(lastAddedTimestamp.Value + 1L);
                    }

                    return LiveBrokerJson.SerializeToNode(
                        new LiveBrokerTrendbarsResponse
                        {
                            TrendbarsBase64 = trendbars,
                            HasMore = hasMore,
                            NextFromTimestamp =
                                resolvedNextFromTimestamp
                        });
                },
                onReconnected);
        }
        finally
        {
            // Runs whether the fetch succeeded or threw. The wait has no cancellation token, so it
            // is not cut short by the request's token.
            await instance.Lifecycle.WaitAsync();

            if (!instance.IsStopping &&
                !instance.IsDisposed &&
                instance.RequestCapabilityAnnouncements == 1)
            {
                instance.RequestCapabilityAnnouncements = 0;
            }

            instance.Lifecycle.Release();
        }
    }

    public async Task<JsonNode> GetTickDataAsync(
    string brokerType,
    string accountKey,
    LiveBrokerTickDataRequest request,
    CancellationToken cancellationToken,
    Action onReconnected)
    {
        var (instance, session) =
            AcquireProtoInstance(brokerType, accountKey);

        try
        {
            // QuoteType 0 selects Bid; every other value, including out-of-range ones, selects
            // Ask.
            var quoteType =
                request.QuoteType == 0
                    ? ProtoOAQuoteType.Bid
                    : ProtoOAQuoteType.Ask;

            return await ExecuteWithReconnectRetryAsync(
                brokerType,
                instance,
                session,
                "GetTickData",
                cancellationToken,
                async operationCancellationToken =>
                {
                    // Read inside the delegate, so each retry attempt checks the session's current
                    // TickDataLogic.
                    var tickDataLogic =
                        session.TickDataLogic;

                    // With no replay logic on the session, the attempt throws
                    // InvalidOperationException instead of returning an empty result.
                    if (tickDataLogic == null)
                    {
                        throw new InvalidOperationException(
                            "LIVE_BROKER_TICK_DATA_REPLAY_UNAVAILABLE");
                    }

                    var ticks =
                        new List<(long Timestamp, long Tick)>();

                    var hasMore = false;

                    var tickDataStream =
                        tickDataLogic.GetTickDataAsync(
                            symbolId:
                            request.SymbolId,
                            quoteType:
                            quoteType,
                            fromTimestamp:
                            request.FromTimestamp,
                            toTimestamp:
                            request.ToTimestamp,
                            operationCancellationToken:
                            operationCancellationToken);

                    // Cancellation is passed to GetTickDataAsync as operationCancellationToken, so
                    // the enumerator itself is created with the default token.
                    var tickDataEnumerator =
                        tickDataStream.GetAsyncEnumerator(
                            default);

                    await using (tickDataEnumerator)
                    {
                        while (await tickDataEnumerator.MoveNextAsync())
                        {
                            var tick =
                                tickDataEnumerator.Current;

                            // Unlike trendbars, a tick before FromTimestamp is an error, not
                            // something to skip.
                            if (tick.Timestamp <
                                request.FromTimestamp)
                            {
                                throw new InvalidDataException(
                                    $"LIVE_BROKER_INVALID_TICK_ORDER " +
                                    $"| received_timestamp={tick.Timestamp} " +
                                    $"| from={request.FromTimestamp} " +
                                    $"| to={request.ToTimestamp}");
                            }

                            // Both bounds are inclusive: ticks exactly at FromTimestamp or
                            // ToTimestamp are accepted.
                            if (tick.Timestamp >
                                request.ToTimestamp)
                            {
                                throw new InvalidDataException(
                                    $"LIVE_BROKER_INVALID_TICK_ORDER " +
                                    $"| received_timestamp={tick.Timestamp} " +
                                    $"| from={request.FromTimestamp} " +
                                    $"| to={request.ToTimestamp}");
                            }

                            // Every tick in the range is collected in arrival order, with no page
                            // limit and no check on ordering or duplicates.
                            ticks.Add(
                                (
                                    tick.Timestamp,
                                    tick.Tick
                                ));
                        }
                    }

                    // The whole range is returned in one response, so HasMore is always false and
                    // NextFromTimestamp is always null.
                    return LiveBrokerJson.SerializeToNode(
                        new LiveBrokerTickDataResponse
                        {
                            Ticks = ticks,
                            HasMore = hasMore,
                            NextFromTimestamp = null
                        });
                },
                onReconnected);
        }
        finally
        {
            // Same end-of-request step as in GetTrendbarsAsync: the flag changes only under the
            // Lifecycle semaphore, and only while the instance is still live.
            await instance.Lifecycle.WaitAsync();

            if (!instance.IsStopping &&
                !instance.IsDisposed &&
                instance.RequestCapabilityAnnouncements == 1)
            {
                instance.RequestCapabilityAnnouncements = 0;
            }

            instance.Lifecycle.Release();
        }
    }
}
