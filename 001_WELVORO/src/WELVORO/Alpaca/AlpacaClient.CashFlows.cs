/*
 * Adds two async operations to the client: removing symbol entries for given order and position
 * ids, and collecting account cash flows for a time window by paging a JSON endpoint.
 * ApplySymbolChangesAsync clears ids from two id-keyed maps, calls StopAsync and then
 * RemoveSymbols, all while holding unsubscribeGate. GetAccountCashFlowsAsync requests pages of up
 * to MaxBatchSize rows, using the last row's id as the next page token. It rejects duplicate ids
 * and stalled tokens, and returns the matching flows sorted by time.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net.Http.Headers;
using System.Text.Json;
using WELVORO.Core.LiveBroker;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerLatestQuoteSource, ILiveBrokerCapabilityGate, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy
{
    private async Task ApplySymbolChangesAsync(IReadOnlyCollection<long> orderIds, IReadOnlyCollection<long> positionIds)
    {
        // Returns before taking the gate, so an empty change never calls StopAsync.
        if (orderIds.Count == 0 && positionIds.Count == 0)
        {
            return;
        }
        // The gate lets only one change run at a time, and the outer finally releases it even when
        // a removal or StopAsync throws.
        await this.unsubscribeGate.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
        try
        {
            foreach (long orderId in orderIds)
            {
                this.SymbolNamesById.TryRemove(orderId, out _);
            }
            foreach (long positionId in positionIds)
            {
                this.OwnedSymbolNamesById.TryRemove(positionId, out _);
            }
            try
            {
                await this.StopAsync().ConfigureAwait(continueOnCapturedContext: false);
            }
            finally
            {
                // Runs in a finally so RemoveSymbols still gets the ids when StopAsync fails,
                // after the maps above were already cleared.
                this.RemoveSymbols(orderIds, positionIds);
            }
        }
        finally
        {
            this.unsubscribeGate.Release();
        }
    }

    public async Task<IReadOnlyList<LiveBrokerAccountCashFlow>> GetAccountCashFlowsAsync(DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken = default(CancellationToken))
    {
        ObjectDisposedException.ThrowIf(this.isDisposed, this);
        fromUtc = ToUtcKind(fromUtc);
        toUtc = ToUtcKind(toUtc);
        // Both bounds are in UTC kind by this point; equal bounds are allowed and only a reversed
        // range throws.
        if (toUtc < fromUtc)
        {
            throw new ArgumentOutOfRangeException(Resources.Messages.es(), Resources.Messages.jX());
        }
        List<LiveBrokerAccountCashFlow> cashFlows = new List<LiveBrokerAccountCashFlow>();
        HashSet<string> seenIds = new HashSet<string>(StringComparer.Ordinal);
        string pageToken = null;
        // Paging stops after 1000 requests; if every page is full that long, the method throws
        // after the loop instead of returning partial data.
        for (int pageIndex = 0; pageIndex < 1000; pageIndex++)
        {
            // The requested window is one day wider on each side, for example fromUtc 10th 12:00
            // requests from 9th 12:00; the filter below drops rows outside the exact range.
            Dictionary<string, string> query = new Dictionary<string, string>
            {
                [Resources.Messages.jY()] = Resources.Messages.jy(),
                [Resources.Messages.jZ()] = fromUtc.AddDays(-1.0).ToString(Resources.Messages.cw(), CultureInfo.InvariantCulture),
                [Resources.Messages.jz()] = toUtc.AddDays(1.0).ToString(Resources.Messages.cw(), CultureInfo.InvariantCulture),
                [Resources.Messages.KA()] = Resources.Messages.Ka(),
                [Resources.Messages.KB()] = MaxBatchSize.ToString(CultureInfo.InvariantCulture),
                [Resources.Messages.Kb()] = pageToken
            };
            using JsonDocument document = await this.GetJsonAsync(Resources.Messages.jx(), query, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                throw new AlpacaApiException(Resources.Messages.KC());
            }
            JsonElement[] rows = [.. document.RootElement.EnumerateArray()];
            // A page over MaxBatchSize would break the short-page end test below, so it is an
            // error.
            if (rows.Length > MaxBatchSize)
            {
                throw new AlpacaApiException($"{Resources.Messages.Kc()}{rows.Length}{Resources.Messages.KD()}{MaxBatchSize}{Resources.Messages.By()}");
            }
            string activityId = null;
            foreach (JsonElement row in rows)
            {
                if (row.ValueKind != JsonValueKind.Object)
                {
                    throw new AlpacaApiException(Resources.Messages.Kd());
                }
                string id = GetRequiredString(row, Resources.Messages.C(), Resources.Messages.Y());
                // After the loop this holds the last row's id, which becomes the next page token.
                activityId = id;
                // seenIds spans all pages, so an id repeated on a later page throws instead of
                // being counted twice.
                if (!seenIds.Add(id))
                {
                    throw new AlpacaApiException(string.Concat(Resources.Messages.KE(), id, Resources.Messages.I()));
                }
                LiveBrokerAccountCashFlow flow = ParseCashFlow(row);
                // Null results from ParseCashFlow are skipped; both range ends are inclusive.
                if (flow != null && flow.TimeUtc >= fromUtc && flow.TimeUtc <= toUtc)
                {
                    cashFlows.Add(flow);
                }
            }
            // A short page, including an empty one, ends paging: with MaxBatchSize 100, a page of
            // 37 rows returns here.
            if (rows.Length < MaxBatchSize)
            {
                return cashFlows.OrderBy(cashFlow => cashFlow.TimeUtc).ToArray();
            }
            // An unchanged token would fetch the same page again, so paging stops with an error.
            if (string.Equals(activityId, pageToken, StringComparison.Ordinal))
            {
                throw new AlpacaApiException(Resources.Messages.Ke());
            }
            pageToken = activityId;
        }
        throw new AlpacaApiException($"{Resources.Messages.KF()}{1000}{Resources.Messages.Kf()}");
    }
}
