/*
 * Builds a consistent snapshot of positions and deal history. The position read sits between two
 * deal reads that share a floor. The snapshot is returned only when the second read matches the
 * first in count and has no entry that the cursor judges stale against it.
 */
using WELVORO.Core.LiveBroker;
using Orders;
using System.Collections.Concurrent;

namespace WELVORO.Alpaca
{
    public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>, ILiveBrokerAccountValuesSource
        , ILiveBrokerEquityHistorySource, IDisposable
        , ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerLatestQuoteSource, ILiveBrokerCapabilityGate
        , ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedExitOrderProbe
        , ILiveBrokerProtectionResizePolicy
    {
        private async System.Threading.Tasks.Task<(IReadOnlyList<Position> Positions, IReadOnlyDictionary<long, DealExecution> Deals)> LoadSnapshotAsync
            (System.Threading.CancellationToken ct)
        {
            var cursor = new DealCursor();
            long untilMs = DateTimeOffset.UtcNow.AddMilliseconds(1d).ToUnixTimeMilliseconds();
            long floorMs = ComputeReplayFloor(untilMs);

            var deals = await ReadDealPageAsync(floorMs, untilMs, 2000, ct, null).ConfigureAwait(false);
            // A page that reaches the 2000 limit is rejected, because it cannot be told apart from
            // a truncated history.
            if (deals.Count >= 2000)
                throw new AlpacaApiException($"{Resources.Messages.LA()}{2000}{Resources.Messages.La()}", null, null);

            var positions = await ListOrdersAsync(ct).ConfigureAwait(false);
            // Max stops the confirming window from ending before the first one, even if the clock
            // steps backwards.
            long confirmUntilMs = System.Math.Max(untilMs, DateTimeOffset.UtcNow.AddMilliseconds(1d).ToUnixTimeMilliseconds());

            var confirmDeals = await ReadDealPageAsync(floorMs, confirmUntilMs, 2000, ct, null).ConfigureAwait(false);
            if (confirmDeals.Count >= 2000)
                throw new AlpacaApiException($"{Resources.Messages.LA()}{2000}{Resources.Messages.LB()}", null, null);

            var dealsById = BuildDealDictionary(deals, Resources.Messages.Lb());
            cursor.EntriesById = BuildDealDictionary(confirmDeals, Resources.Messages.LC());

            // Any difference means deals changed while positions were read, so the snapshot is
            // refused rather than returned inconsistent.
            if (dealsById.Count != cursor.EntriesById.Count || dealsById.Any(cursor.IsStaleEntry))
                throw new AlpacaApiException(Resources.Messages.Lc(), null, null);

            // The confirming read's deals are returned, not the first read's.
            return (positions, cursor.EntriesById);
        }
    }
}
