/*
 * Answers four kinds of Open API requests: reconcile, spot subscription, symbol details by id and
 * the symbol list. Each handler parses the protobuf payload, asks the venue for data, builds a
 * typed response stamped with the resolved account id, and sends it through SendPayloadAsync with
 * the request's clientMsgId. The symbol-by-id handler also stores each symbol it finds in the
 * shared symbolsById map. Spot subscription records its symbol ids in accountIds before calling
 * the venue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.CTrader.Replica;
using WELVORO.Core;
using WELVORO.Data;
using WELVORO.Engine.Native;
using Google.Protobuf;
using Microsoft.Extensions.Logging;


namespace App.Trading
{
    internal sealed partial class OpenApiClient : IAsyncDisposable
    {
        public async Task HandleReconcileAsync(ProtoMessage message, CancellationToken cancellationToken, string clientMsgId)
        {
            ProtoOAReconcileReq req = ProtoOAReconcileReq.Parser.ParseFrom(message.Payload);
            var response = await this.venue.ReconcileAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            // The venue's response object is reused, so its payload type and account id are
            // overwritten here, whatever the venue set.
            response.PayloadType = ProtoOAPayloadType.ProtoOaReconcileRes;
            response.CtidTraderAccountId = this.ResolveAccountId(req.CtidTraderAccountId);
            await this.SendPayloadAsync(response, ProtoOAPayloadType.ProtoOaReconcileRes, clientMsgId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }


        public async Task HandleSubscribeSpotsAsync(ProtoMessage message, CancellationToken cancellationToken, string clientMsgId)
        {
            ProtoOASubscribeSpotsReq req = ProtoOASubscribeSpotsReq.Parser.ParseFrom(message.Payload);
            // Duplicate ids are dropped, keeping first-seen order, so [5, 5, 7] becomes [5, 7]
            // before recording and subscribing.
            List<long> symbolIds = ((IEnumerable<long>)req.SymbolId).Distinct().ToList();
            foreach (long item in symbolIds)
            {
                // Ids are added before the venue call, so they stay recorded even if the
                // subscription then throws or is cancelled.
                this.accountIds.Add(item);
            }

            await this.venue.SubscribeSpotsAsync(symbolIds, req.SubscribeToSpotTimestamp, cancellationToken)
                .ConfigureAwait(continueOnCapturedContext: false);
            // The reply only confirms the request and lists no symbols.
            await this.SendPayloadAsync(new ProtoOASubscribeSpotsRes
            {
                PayloadType = ProtoOAPayloadType.ProtoOaSubscribeSpotsRes,
                CtidTraderAccountId = this.ResolveAccountId(req.CtidTraderAccountId),
            }, ProtoOAPayloadType.ProtoOaSubscribeSpotsRes, clientMsgId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }


        private async Task HandleSymbolByIdAsync(ProtoMessage message, CancellationToken cancellationToken, string clientMsgId)
        {
            ProtoOASymbolByIdReq req = ProtoOASymbolByIdReq.Parser.ParseFrom(message.Payload);
            ProtoOASymbolByIdRes response = new ProtoOASymbolByIdRes
            {
                PayloadType = ProtoOAPayloadType.ProtoOaSymbolByIdRes,
                CtidTraderAccountId = this.ResolveAccountId(req.CtidTraderAccountId),
            };
            // The finally block disposes the enumerator even when an awaited lookup throws or the
            // token cancels part-way.
            IEnumerator<long> enumerator = req.SymbolId.GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    long current = enumerator.Current;
                    // Lookups run one at a time, so the response keeps the request's order, minus
                    // ids that were not found.
                    ProtoOASymbol symbol = await this.venue.GetSymbolDetailsAsync(current, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                    // Unknown ids are skipped without error: a request for [1, 2] where 2 is
                    // unknown returns only symbol 1.
                    if (symbol != null)
                    {
                        response.Symbol.Add(symbol);
                        // The indexer overwrites any earlier entry, so a repeated id leaves the
                        // latest lookup in the map.
                        this.symbolsById[current] = symbol;
                    }
                }
            }
            finally
            {
                if (enumerator != null)
                {
                    enumerator.Dispose();
                }
            }
            await this.SendPayloadAsync(response, ProtoOAPayloadType.ProtoOaSymbolByIdRes, clientMsgId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }


        private async Task HandleSymbolsListAsync(ProtoMessage message, CancellationToken cancellationToken, string clientMsgId)
        {
            ProtoOASymbolsListReq req = ProtoOASymbolsListReq.Parser.ParseFrom(message.Payload);
            ProtoOASymbolsListRes response = new ProtoOASymbolsListRes
            {
                PayloadType = ProtoOAPayloadType.ProtoOaSymbolsListRes,
                CtidTraderAccountId = this.ResolveAccountId(req.CtidTraderAccountId),
            };
            // The whole known-symbol collection is awaited first, then each entry is projected to
            // a light symbol.
            response.Symbol.AddRange(from item in await this.venue.GetKnownSymbolsAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false)
                                     select ToLightSymbol(item));
            await this.SendPayloadAsync(response, ProtoOAPayloadType.ProtoOaSymbolsListRes, clientMsgId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// Only the id and the name are copied into the light form.
        /// </summary>
        private static ProtoOALightSymbol ToLightSymbol(CTraderReplicaSymbol symbol) =>
            new() { SymbolId = symbol.SymbolId, SymbolName = symbol.SymbolName };
    }

}
