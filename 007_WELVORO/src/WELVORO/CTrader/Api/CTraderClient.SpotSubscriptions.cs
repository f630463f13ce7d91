/*
 * Subscribes the client to spot prices and unsubscribes it from live trendbars.
 * SubscribeSpotsAsync cleans the symbol list and hands it to SubscribeSpotsCore, which sends the
 * subscriptions in normal mode and then reports the symbol list it built. UnsubscribeTrendbarAsync
 * clears local trendbar state before it sends the server request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;

namespace WELVORO.CTrader.Api
{
    public sealed partial class CTraderClient : IDisposable
    {
        public async Task SubscribeSpotsAsync(IEnumerable<long> symbolIds, bool replaceExisting, CancellationToken cancellationToken)
        {
            // A null input becomes an empty list and duplicates are dropped, so [5, 5, 7] becomes
            // [5, 7].
            var ids = symbolIds?.Distinct().ToList() ?? new List<long>();
            await SubscribeSpotsCore(ids, replaceExisting, SpotSubscribeMode.Normal, cancellationToken);
        }

        private async Task<IReadOnlyList<long>> SubscribeSpotsCore(IReadOnlyList<long> symbolIds, bool replaceExisting, SpotSubscribeMode mode, CancellationToken cancellationToken)
        {
            var collected = new List<long>();
            try
            {
                await SendSpotSubscriptions(symbolIds, replaceExisting, mode, collected, cancellationToken);
            }
            finally
            {
                // Runs in finally, so the event still fires with whatever the list holds when
                // sending throws.
                RaiseSpotSubscriptionsRestored(collected);
            }

            return collected;
        }

        public async Task UnsubscribeTrendbarAsync(long symbolId, ProtoOATrendbarPeriod period, CancellationToken cancellationToken)
        {
            // Local state is removed under spotEventLock before the network call, so it is cleared
            // even if the request fails.
            lock (spotEventLock)
            {
                activeTrendbarSubscriptions.Remove((symbolId, period));
                trendbarCache.Remove((symbolId, period));
            }

            await RunAsync(cancellationToken);

            try
            {
                var request = new ProtoOAUnsubscribeLiveTrendbarReq
                {
                    CtidTraderAccountId = configuration.AccountId,
                    SymbolId = symbolId,
                    Period = period
                };
                await SendAsync<ProtoOAUnsubscribeLiveTrendbarRes>(request, ProtoOAPayloadType.ProtoOaUnsubscribeLiveTrendbarReq, cancellationToken, 15, 3);
            }
            catch (CTraderApiException ex)
            {
                // Only CTraderApiException is logged at debug level and swallowed; other
                // exceptions still reach the caller.
                logger?.LogDebug(ex, Localization.StringTable.CachedString857(), symbolId, period);
            }
        }
    }
}
