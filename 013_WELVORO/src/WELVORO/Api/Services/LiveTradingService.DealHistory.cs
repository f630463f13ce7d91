using System.IO;
using System.Linq;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : AccountFigures.IAccountFiguresTargetSource, IDisposable, Notifications.INotificationActionExecutor
{
    private async Task<IReadOnlyList<ProtoOADeal>?> TryGetRecentCTraderDealHistoryAsync(
        ILiveBrokerClient brokerClient,
        long fromTimestamp,
        long toTimestamp,
        int limit,
        List<LiveBrokerUnreadableDeal>? unreadableDeals,
        CancellationToken ct)
    {
        // With no list from the caller, or no such capability, the plain call is used and
        // unreadable deals are not collected.
        if (unreadableDeals is not null
            && LiveBrokerCapabilities.TryGet(brokerClient, out ILiveBrokerReadableDealHistorySource<ProtoOADeal>? readableHistory))
        {
            LiveBrokerReadableDealHistory<ProtoOADeal> history = await readableHistory
                .GetReadableDealHistoryAsync(fromTimestamp, toTimestamp, limit, ct)
                .ConfigureAwait(false);
            foreach (LiveBrokerUnreadableDeal unreadable in history.Unreadable)
            {
                if (!unreadableDeals.Contains(unreadable))
                    unreadableDeals.Add(unreadable);
            }

            return history.Deals;
        }

        return await brokerClient.GetRecentDealHistoryAsync(fromTimestamp, toTimestamp, limit, ct).ConfigureAwait(false);
    }

    private async Task<Dictionary<long, LiveBrokerExecutionFee>> GetLiveBrokerExecutionFeesAsync(
        ILiveBrokerClient brokerClient,
        IEnumerable<long> executionIds,
        CancellationToken ct)
    {
        Dictionary<long, LiveBrokerExecutionFee> fees = new();
        if (!LiveBrokerCapabilities.TryGet(brokerClient, out ILiveBrokerExecutionFeeSource? feeSource))
            return fees;

        // Distinct keeps the chunks disjoint, so fees.Add below never meets a repeated key. For
        // example, 1,201 IDs are sent as chunks of 500, 500 and 201.
        foreach (long[] chunk in executionIds.Distinct().Chunk(500))
        {
            try
            {
                IReadOnlyList<LiveBrokerExecutionFee> chunkResult = await feeSource
                    .GetExecutionFeesAsync(chunk, ct)
                    .ConfigureAwait(false);
                Dictionary<long, LiveBrokerExecutionFee> chunkFees = chunkResult
                    .Select(static fee => fee)
                    .ToDictionary(static fee => fee.DealId);
                // A fee whose ID was not requested in this chunk rejects the whole chunk, so the
                // catch below logs it and keeps none of its fees. A duplicate DealId makes
                // ToDictionary throw, with the same result.
                if (chunkFees.Keys.Any(id => Array.IndexOf(chunk, id) < 0))
                    throw new InvalidDataException(global::Localization.Messages.eSA());

                foreach ((long executionId, LiveBrokerExecutionFee fee) in chunkFees)
                    fees.Add(executionId, fee);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of ct ends the loop. Any other failure skips just this chunk.
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, global::Localization.Messages.eSa(), chunk.Length);
            }
        }

        return fees;
    }
}
