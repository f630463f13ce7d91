/*
 * Adds deal history, expected margin and symbol list requests to the cTrader client. Each public
 * method here checks its arguments, awaits RunAsync, sends a request through SendAsync and checks
 * the response before returning it. GetDealsByTimeWindowAsync checks most strictly: it rejects a
 * response for another account, a page larger than requested, deals outside the window and
 * conflicting duplicates. GetCompleteDealHistoryAsync hands the work to GetDealsAsync and sorts
 * what comes back.
 */
using System.Buffers.Binary;
using System.Net.Security;
using System.Net.Sockets;
using Google.Protobuf;
using Google.Protobuf.Reflection;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Logging;

namespace WELVORO.CTrader.Api;

public sealed partial class CTraderClient : IDisposable
{
    public async Task<IReadOnlyList<ProtoOADeal>> GetCompleteDealHistoryAsync(
        long fromTimestamp,
        long toTimestamp,
        int maxCount,
        CancellationToken cancellationToken)
    {
        IReadOnlyCollection<ProtoOADeal> deals = await GetDealsAsync(
            fromTimestamp,
            toTimestamp,
            maxCount,
            null,
            cancellationToken);

        // Sorting by execution time and then by deal ID keeps the order fixed when deals share a
        // timestamp; two deals at timestamp 1000 with IDs 7 and 5 come out as 5, then 7.
        return deals
            .OrderBy(static deal => deal.ExecutionTimestamp)
            .ThenBy(static deal => deal.DealId)
            .ToList();
    }

    public async Task<CTraderDealHistoryPage> GetDealsByTimeWindowAsync(
        long fromTimestamp,
        long toTimestamp,
        int maxRows,
        CancellationToken cancellationToken)
    {
        ValidateRange(fromTimestamp, toTimestamp, "DealListReq");

        // maxRows must lie in 1..1000, so 0 or 1001 throws before any request is sent.
        switch (maxRows)
        {
            case <= 0:
                throw new ArgumentOutOfRangeException(nameof(maxRows));
            case > 1000:
                throw new ArgumentOutOfRangeException(nameof(maxRows));
        }

        await RunAsync(cancellationToken).ConfigureAwait(false);

        ProtoOADealListRes response = await SendAsync<ProtoOADealListRes>(
            new ProtoOADealListReq
            {
                CtidTraderAccountId = configuration.AccountId,
                FromTimestamp = fromTimestamp,
                ToTimestamp = toTimestamp,
                MaxRows = maxRows
            },
            ProtoOAPayloadType.ProtoOaDealListReq,
            cancellationToken,
            15,
            3).ConfigureAwait(false);

        // A response that lacks the account field, or names another account, throws, so deals from
        // a different account never reach the caller.
        switch (response.CtidTraderAccountId)
        {
            case var _
                when !response.HasCtidTraderAccountId || response.CtidTraderAccountId != configuration.AccountId:
                throw new InvalidDataException(
                    $"DealListRes returned account {response.CtidTraderAccountId}, expected {configuration.AccountId}.");
        }

        // A response with more deals than maxRows throws instead of being cut down to size.
        switch (response.Deal.Count)
        {
            case var _
                when response.Deal.Count > maxRows:
                throw new InvalidDataException(
                    "DealListRes returned more deals than the requested maxRows.");
        }

        var deals = new List<ProtoOADeal>(response.Deal.Count);
        // Keyed by deal ID, so the returned list holds one entry per ID even when the server
        // repeats a deal.
        var seen = new Dictionary<long, ProtoOADeal>();

        foreach (ProtoOADeal deal in response.Deal)
        {
            switch (deal.DealId)
            {
                // Every deal needs a positive ID and an execution timestamp, because both drive
                // the window check and the duplicate lookup below.
                case var _ when deal.DealId <= 0 || !deal.HasExecutionTimestamp:
                    throw new InvalidDataException("DealListRes returned a deal without a positive dealId or an executionTimestamp.");
            }

            switch (deal.ExecutionTimestamp)
            {
                // Both ends of the window are inclusive: with from 100 and to 200, timestamps 100
                // and 200 pass and 201 throws.
                case var _ when deal.ExecutionTimestamp < fromTimestamp || deal.ExecutionTimestamp > toTimestamp:
                    throw new InvalidDataException(
                        $"DealListRes returned deal {deal.DealId} outside the requested window or with a conflicting duplicate payload.");
            }

            switch (seen.TryGetValue(deal.DealId, out ProtoOADeal? duplicate))
            {
                // A repeated ID is compared by its serialized bytes; an identical copy passes and
                // overwrites the earlier entry, while any differing field throws.
                case true when !duplicate.ToByteArray().AsSpan().SequenceEqual(deal.ToByteArray()):
                    throw new InvalidDataException(
                        $"DealListRes returned deal {deal.DealId} outside the requested window or with a conflicting duplicate payload.");
            }

            seen[deal.DealId] = deal;
        }

        deals.AddRange(seen.Values);
        // The server's HasMore flag is passed through unchanged with the page.
        return new CTraderDealHistoryPage(deals, response.HasMore);
    }

    public async Task<ProtoOAExpectedMarginRes> GetExpectedMarginAsync(
        long symbolId,
        IReadOnlyCollection<long> volumeLots,
        CancellationToken cancellationToken)
    {
        switch (symbolId)
        {
            case <= 0:
                throw new ArgumentOutOfRangeException(nameof(symbolId));
        }

        ArgumentNullException.ThrowIfNull(volumeLots, nameof(volumeLots));

        // volumeLots must be non-empty and every value positive; for example, [100, 0] throws.
        switch (volumeLots.Count == 0 || volumeLots.Any(static volume => volume <= 0))
        {
            case true:
                throw new ArgumentException("At least one volume lot count is required and all must be positive.", nameof(volumeLots));
        }

        await RunAsync(cancellationToken).ConfigureAwait(false);
        var request = new ProtoOAExpectedMarginReq
        {
            CtidTraderAccountId = configuration.AccountId,
            SymbolId = symbolId
        };

        // All volumes go into one request, so a single response covers every requested volume.
        request.Volume.Add(volumeLots);
        return await SendAsync<ProtoOAExpectedMarginRes>(
            request,
            ProtoOAPayloadType.ProtoOaExpectedMarginReq,
            cancellationToken,
            15,
            3).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<ProtoOALightSymbol>> GetSymbolsAsync(
        CancellationToken cancellationToken)
    {
        await RunAsync(cancellationToken);

        ProtoOASymbolsListRes response = await SendAsync<ProtoOASymbolsListRes>(
            new ProtoOASymbolsListReq
            {
                CtidTraderAccountId = configuration.AccountId
            },
            ProtoOAPayloadType.ProtoOaSymbolsListReq,
            cancellationToken);

        // A response for another account is rejected before its symbols are copied into a new
        // list.
        switch (response.CtidTraderAccountId)
        {
            case var _
                when response.CtidTraderAccountId != configuration.AccountId:
                throw new InvalidDataException(
                    $"SymbolsListRes returned account {response.CtidTraderAccountId}, expected {configuration.AccountId}.");
        }

        return response.Symbol.ToList();
    }
}
