/*
 * Reduces a position by reporting an accepted, unfilled order as an execution event or by
 * resolving its contract and submitting it, and merges JSON account snapshots. The merge indexes
 * source objects under up to two key properties, then walks the grouped list in order. It keeps
 * one record per key, and where several source records share that key it requires them to be
 * equivalent and prefers one with an exact-millisecond timestamp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    private async Task<ProtoOAExecutionEvent> ReducePositionAsync(
        ProtoOAOrder order,
        ProtoOAExecutionType executionType,
        CancellationToken cancellationToken)
    {
        // An accepted order with zero executed volume is turned straight into an execution event,
        // with no contract lookup or new submission.
        if (order.OrderStatus == ProtoOAOrderStatus.OrderStatusAccepted && order.ExecutedVolume == 0L)
        {
            return BuildExecutionEvent(order, executionType);
        }

        // The contract is resolved from the order's symbol id before the order is resubmitted with
        // its original side, label and comment.
        var contract = await GetContractAsync(order.TradeData.SymbolId, cancellationToken);

        return await SubmitOrderAsync(
            order.OrderId,
            contract,
            order.TradeData.TradeSide,
            order.TradeData.Label,
            order.TradeData.Comment,
            cancellationToken);
    }

    private static async Task<IReadOnlyList<JsonElement>> MergeJsonElementsAsync(
        IReadOnlyList<JsonElement> sourceElements,
        IReadOnlyList<JsonElement> groupedElements)
    {
        var groups = new Dictionary<string, List<JsonElement>>(StringComparer.Ordinal);
        // Non-object elements are skipped, so they never join any group.
        foreach (var element in sourceElements)
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var keys = new[] { Resources.Messages.Mx(), Resources.Messages.MY() }
                .Select(propertyName => ReadStringProperty(element, false, propertyName))
                .Where(key => !string.IsNullOrWhiteSpace(key))
                .Distinct(StringComparer.Ordinal);

            // An element carrying two distinct non-blank keys is added to both groups; equal keys
            // are collapsed first by Distinct.
            foreach (var key in keys)
            {
                if (!groups.TryGetValue(key, out var group))
                {
                    groups.Add(key, group = new List<JsonElement>());
                }

                group.Add(element);
            }
        }

        var merged = new List<JsonElement>();
        var seenKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var element in groupedElements)
        {
            // Every grouped element must yield a key, otherwise the merge throws.
            var key = ReadStringProperty(element, false, new[] { Resources.Messages.Mx(), Resources.Messages.MY() })
                ?? throw new InvalidDataException(Resources.Messages.My());
            // Only the first grouped element for a key is kept; later ones are dropped.
            if (!seenKeys.Add(key))
            {
                continue;
            }

            var selected = element;
            // With zero or one candidate the grouped element is kept unchanged.
            if (groups.TryGetValue(key, out var candidates) && candidates.Count > 1)
            {
                var selectedRecord = ParseAccountSnapshot(element);
                foreach (var candidate in candidates)
                {
                    var candidateRecord = ParseAccountSnapshot(candidate);
                    // Every candidate is checked, even after an exact timestamp is chosen, so any
                    // mismatched key or non-equivalent snapshot throws.
                    if (ReadStringProperty(candidate, false, new[] { Resources.Messages.Mx(), Resources.Messages.MY() }) != key
                        || !AreEquivalentSnapshots(selectedRecord, candidateRecord))
                    {
                        throw new InvalidDataException(Resources.Messages.MZ() + key + Resources.Messages.Mz());
                    }

                    // Example: selected lacks exact milliseconds, candidates A (inexact) then B
                    // (exact): A is skipped, B becomes selected, and later candidates cannot
                    // replace it.
                    if (selectedRecord.Timestamp is { ExactMilliseconds: true })
                    {
                        continue;
                    }

                    if (candidateRecord.Timestamp is { ExactMilliseconds: true })
                    {
                        selected = candidate;
                        selectedRecord = candidateRecord;
                    }
                }
            }

            merged.Add(selected);
        }

        return merged;
    }
}
