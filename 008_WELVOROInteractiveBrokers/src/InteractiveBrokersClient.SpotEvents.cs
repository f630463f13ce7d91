/*
 * Builds bid/ask spot events for a set of symbol ids from a quote snapshot request. Each distinct
 * positive id is first resolved to a market-data route. Routes sharing a data conid are grouped,
 * so one quoted conid can produce events for several execution contracts. Data conids are
 * requested in batches of at most 100. Each usable quote is scaled to provider units with the
 * digits of its execution contract.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using Google.Protobuf;
using Microsoft.Extensions.Logging;

namespace WELVORO.InteractiveBrokers
{
    public sealed partial class InteractiveBrokersClient :
        ILiveBrokerAccountPositions,
        ILiveBrokerAccountValuesSource,
        ILiveBrokerEquityHistorySource,
        IInteractiveBrokersClient,
        IDisposable,
        IInteractiveBrokersProtectedOrders,
        ILiveBrokerPositionProtectionCapabilities,
        ILiveBrokerPositionUnrealizedPnlSource,
        ILiveBrokerProtectionOrderSource,
        ILiveBrokerNativeProtectionExecutionSource,
        ILiveBrokerExecutionFeeSource,
        ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
        ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
        ILiveBrokerOwnedExitOrderProbe,
        ILiveBrokerProtectionResizePolicy,
        ILiveBrokerCapabilityGate
    {
        private async Task<IReadOnlyList<ProtoOASpotEvent>> GetSpotEventsAsync(
            IEnumerable<long> symbolIds,
            CancellationToken cancellationToken)
        {
            // Non-positive ids are dropped and duplicates removed, so an input of {5, 5, 0} leads
            // to one route lookup for 5.
            var requestedIds = symbolIds
                .Where(static id => id > 0)
                .Distinct()
                .ToArray();

            // Empty or all-invalid input returns an empty list without any route lookup or quote
            // request.
            if (requestedIds.Length == 0)
                return Array.Empty<ProtoOASpotEvent>();

            var routes = new List<InteractiveBrokersMarketDataRoute>();

            foreach (var symbolId in requestedIds)
            {
                // Routes are resolved one at a time, in the order of the filtered ids.
                routes.Add(await ResolveMarketDataRouteAsync(symbolId, cancellationToken).ConfigureAwait(false));
            }

            // Several symbols may map to the same data conid; grouping keeps every route for that
            // conid, so each still gets its own event below.
            var routesByConid = routes
                .GroupBy(static route => route.DataConid)
                .ToDictionary(
                    static group => group.Key,
                    static group => group.ToArray());

            var events = new List<ProtoOASpotEvent>();

            // Batching bounds the URL length: 250 distinct data conids become three requests of
            // 100, 100 and 50.
            foreach (var chunk in routesByConid.Keys.Chunk(100))
            {
                using var document = await SendDocumentRequestAsync(
                    HttpMethod.Get,
                    $"{Protocol.Web.QuoteSnapshot}conids={string.Join(',', chunk)}&fields={string.Join(',', ExecutionTagNames)}",
                    null,
                    cancellationToken);

                foreach (var item in EnumerateArrayElements(document.RootElement))
                {
                    var conid = ReadOptionalLong(item, Quote.conid, Quote.conidEx, Quote.portalConid);
                    var bid = ParseSignedDecimal(item, Quote.bidPrice, Quote.bid_price, Quote.bid);
                    var ask = ParseSignedDecimal(item, Quote.askPrice, Quote.ask_price, Quote.ask);
                    var timestamp = ReadOptionalLong(item, Quote.lastUpdatedTime, Quote.upUpdTime, Quote.timestamp);

                    // Items without a positive conid are skipped.
                    if (conid is not > 0)
                        continue;

                    // Quotes with a missing or non-positive bid, ask or timestamp are skipped
                    // silently, so the result can hold fewer events than requested symbols.
                    if (bid is null || bid <= 0m || ask is null || ask <= 0m || timestamp is null || timestamp <= 0L)
                        continue;

                    // A conid that was not requested has no route to map to, so the whole call
                    // fails rather than dropping or misattributing it.
                    if (!routesByConid.TryGetValue(conid.Value, out var conidRoutes))
                        throw new InvalidDataException(
                            $"Quote snapshot returned conid {conid.Value}, which was not part of the request.");

                    foreach (var route in conidRoutes)
                    {
                        // Digits come from the execution contract, not the data conid, so prices
                        // are scaled for the traded instrument.
                        var contract = await GetContractAsync(route.ExecutionConid, cancellationToken);

                        var bidMinor = ToProviderUnits(bid.Value, contract.Digits, nameof(bid));
                        var askMinor = ToProviderUnits(ask.Value, contract.Digits, nameof(ask));

                        // The event carries the execution contract's conid as its symbol id. The
                        // checked casts throw if a scaled price does not fit in a ulong.
                        events.Add(new ProtoOASpotEvent
                        {
                            SymbolId = contract.Conid,
                            Bid = checked((ulong)bidMinor),
                            Ask = checked((ulong)askMinor),
                            Timestamp = timestamp.Value
                        });
                    }
                }
            }

            return events;
        }
    }
}
