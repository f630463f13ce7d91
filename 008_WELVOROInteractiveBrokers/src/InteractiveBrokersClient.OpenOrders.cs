/*
 * Fetches open orders and account values from the broker through SendDocumentRequestAsync.
 * GetOpenOrdersAsync checks the shape of the order response, then makes two passes over it: first
 * it calls ApplyPositionQuantity on entries that pass IsOwnAccount, then it maps every entry in
 * ClassifyResponse order and drops those the mapper rejects. LoadAccountValuesAsync reads account
 * values through a cache shared per PacingScope and guarded by a gate. It refreshes that cache
 * only when it is empty or older than SessionCacheLifetime.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Text.Json;

using WELVORO.Core.LiveBroker;

namespace WELVORO.InteractiveBrokers
{
    public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
    {
        private async Task<IReadOnlyList<ProtoOAOrder>> GetOpenOrdersAsync(CancellationToken ct)
        {
            using JsonDocument document = await SendDocumentRequestAsync(HttpMethod.Get, Resources.Messages.EE(), null, ct).ConfigureAwait(false);
            JsonElement root = document.RootElement;
            // A non-object root, a missing property or a non-array value all throw, so a malformed
            // response is never read as an empty order list.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty(Resources.Messages.fj(), out JsonElement orders)
                || orders.ValueKind != JsonValueKind.Array)
            {
                throw new InvalidDataException(Resources.Messages.NY());
            }

            var result = new List<ProtoOAOrder>();
            foreach (JsonElement order in orders.EnumerateArray())
            {
                // This pass finishes over the whole array before any mapping starts.
                if (IsOwnAccount(order))
                    ApplyPositionQuantity(order, new[] { CashTagNames, CashFlowFieldNames });
            }

            // Mapping follows the ClassifyResponse key, not the response order, so the result list
            // is in that order too.
            foreach (JsonElement order in orders.EnumerateArray().OrderBy(DelegateCache.Instance.ClassifyResponse))
            {
                ProtoOAOrder mapped = await MapOrderAsync(order, ct, true).ConfigureAwait(false);
                // Entries mapped to null are skipped, so the result can be shorter than the array;
                // an empty array gives an empty list.
                if (mapped != null)
                    result.Add(mapped);
            }

            return result;
        }

        private async Task<AccountValues> LoadAccountValuesAsync(CancellationToken ct)
        {
            AccountEntryCache cache = PortfolioCache.GetOrAdd(PacingScope, DelegateCache.Instance.MakeHistoryRequest);
            // Callers in the same scope take turns here, so a caller that waited finds the
            // refreshed entries instead of sending its own request.
            await cache.Gate.WaitAsync(ct).ConfigureAwait(false);
            IReadOnlyDictionary<string, AccountValues> entries;
            try
            {
                entries = cache.Entries;
                if (entries == null || Stopwatch.GetElapsedTime(cache.ReadTimestamp) >= SessionCacheLifetime)
                {
                    try
                    {
                        using JsonDocument document = await SendDocumentRequestAsync(HttpMethod.Get, Resources.Messages.EF(), null, ct).ConfigureAwait(false);
                        entries = ParseAccountValues(document.RootElement);
                    }
                    catch (Exception ex) when (ex is InteractiveBrokersApiException or InvalidDataException or JsonException)
                    {
                        logger?.LogWarning(Resources.Messages.Ny(), ex.GetType().Name, ex.Message);
                        // The cache keeps its old entries and timestamp, so the next call tries
                        // again; the finally block still releases the gate.
                        return null;
                    }

                    cache.Entries = entries;
                    cache.ReadTimestamp = Stopwatch.GetTimestamp();
                }
            }
            finally
            {
                cache.Gate.Release();
            }

            // The lookup runs after the gate is released and uses the local reference taken while
            // the gate was held.
            return FindAccountValues(entries, configuration.AccountCode);
        }
    }
}
