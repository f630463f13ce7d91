/*
 * Fetches symbol records for a list of ids from the server in batches, returning them keyed by id
 * and also storing each in the shared symbol cache with the cache version read before its batch
 * was sent. An empty list returns an empty dictionary before any connection work.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using WELVORO.CTrader.Models;
using Google.Protobuf;
using Localization;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;

namespace WELVORO.CTrader.Api;

public sealed partial class CTraderClient : IDisposable
{
    private async Task<IReadOnlyDictionary<long, ProtoOASymbol>> GetSymbolsByIdAsync(
        IReadOnlyList<long> symbolIds,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(symbolIds, StringTable.CachedString796());
        var symbols = new Dictionary<long, ProtoOASymbol>(symbolIds.Count);
        if (symbolIds.Count == 0)
        {
            return symbols;
        }

        await RunAsync(cancellationToken);
        // Duplicates are dropped before chunking, so 250 distinct ids with a batch size of 100
        // would take three requests.
        foreach (var batch in symbolIds.Distinct().Chunk(SymbolDetailsBatchSize))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Read before sending, so cached entries carry the version current when the batch was
            // requested.
            var version = Interlocked.Read(ref cacheVersion);
            var request = new ProtoOASymbolByIdReq { CtidTraderAccountId = configuration.AccountId };
            request.SymbolId.Add(batch);
            var response = await SendAsync<ProtoOASymbolByIdRes>(
                request,
                ProtoOAPayloadType.ProtoOaSymbolByIdReq,
                cancellationToken,
                15,
                3);
            foreach (var symbol in response.Symbol)
            {
                // Ids the server omits are simply absent from the result rather than raising an
                // error.
                symbols[symbol.SymbolId] = symbol;
                symbolCache[symbol.SymbolId] = (symbol, version);
            }
        }

        return symbols;
    }
}
