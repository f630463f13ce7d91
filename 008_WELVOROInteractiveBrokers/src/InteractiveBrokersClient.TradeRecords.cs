/*
 * Turns broker JSON into flat trade records and accumulated contract details by walking arrays and
 * objects recursively, and keeps small helpers for per-order executed volume and cached account
 * values. Both parsers follow a designated nested property when an object has one. The
 * trade-record walk is lenient and skips what it cannot use. The contract-detail walk is strict
 * and throws InvalidDataException on malformed shapes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using WELVORO.Core.LiveBroker;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions,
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
    /// <summary>
    /// Appends one (id, parent, text) tuple per qualifying object found at any depth. Strings,
    /// numbers and other scalar nodes fall through the switch and are ignored.
    /// </summary>
    private static void ParseTradeRecords(JsonElement node, List<(long, long?, string)> records)
    {
        switch (node.ValueKind)
        {
            case JsonValueKind.Array:
                foreach (var item in node.EnumerateArray())
                    ParseTradeRecords(item, records);

                break;

            // When the nested property exists, only that subtree is read and the wrapper object's
            // own fields are never inspected as a record.
            case JsonValueKind.Object when node.TryGetProperty(Resources.Messages.fj(), out var nested):
                ParseTradeRecords(nested, records);
                break;

            case JsonValueKind.Object:
                var recordId = GetNullableLongProperty(node, new[] { Resources.Messages.Fz(), Resources.Messages.dz() });
                // Objects without a positive id are dropped, so an id of 0 or -5 yields no record.
                if (recordId == null || recordId <= 0) break;

                long? parentId = null;
                // The parent id is read as a string and parsed, and only positive results are
                // kept. A value of "12" becomes 12, while "0", "abc" or a missing value all leave
                // parent null.
                if (long.TryParse(ReadOptionalString(node, new[] { Resources.Messages.fs(), Resources.Messages.fT(), Resources.Messages.ft(), Resources.Messages.fU() }), out var parsedParentId)
                    && parsedParentId > 0)
                    parentId = parsedParentId;

                var text = GetSingleStringProperty(node, new[] { Resources.Messages.fS(), Resources.Messages.Fi() });
                records.Add((recordId.Value, parentId, text));
                break;
        }
    }

    /// <summary>
    /// Snapshots the order's executed volume at creation, so ComputeRemainingQuantity can later
    /// measure growth against it.
    /// </summary>
    private LiveBrokerOwnedEntry CreateOwnedEntry(long orderId) => new(orderId, GetExecutedVolume(orderId));

    /// <summary>
    /// Subtracts the stored value from the current executed volume and clamps at zero. With current
    /// 500 and stored 200 the result is 300; with current 100 and stored 200 it is 0.
    /// </summary>
    private long ComputeRemainingQuantity(KeyValuePair<long, long> entry) => Math.Max(0L, GetExecutedVolume(entry.Key) - entry.Value);

    /// <summary>
    /// The same buffer is threaded through every recursive call, so results from all nesting levels
    /// accumulate in one place.
    /// </summary>
    private static void ParseContractDetails(JsonElement node, ref ContractDetailsBuffer details)
    {
        switch (node.ValueKind)
        {
            case JsonValueKind.Array:
                foreach (var item in node.EnumerateArray())
                    ParseContractDetails(item, ref details);

                break;

            // Unlike ParseTradeRecords, the nested subtree is parsed first and then this object's
            // own fields are still processed, so nested results precede the outer ones.
            case JsonValueKind.Object:
                if (node.TryGetProperty(Resources.Messages.fj(), out var nested))
                    ParseContractDetails(nested, ref details);

                if (node.TryGetProperty(Resources.Messages.Gm(), out var keys))
                {
                    if (keys.ValueKind == JsonValueKind.String)
                        details.Keys.Add(keys.GetString());
                    else if (keys.ValueKind == JsonValueKind.Array)
                        details.Keys.AddRange(keys.EnumerateArray()
                            .Where(DelegateCache.Instance.IsStringValue)
                            .Select(DelegateCache.Instance.GetStringValue));
                }

                // Each of the two flag properties that is present and neither null nor false adds
                // the same label, so both present adds it twice.
                foreach (var flagName in new[] { Resources.Messages.GN(), Resources.Messages.Gn() })
                    if (node.TryGetProperty(flagName, out var flag)
                        && flag.ValueKind != JsonValueKind.Null
                        && flag.ValueKind != JsonValueKind.False)
                        details.Labels.Add(Resources.Messages.GO());

                var note = GetSingleStringProperty(node, new[] { Resources.Messages.Go(), Resources.Messages.GP() });

                var tagLists = new List<string[]>();
                foreach (var listName in new[] { Resources.Messages.Gp(), Resources.Messages.GQ() })
                {
                    if (!node.TryGetProperty(listName, out var list)) continue;

                    // A tag list that is not an array, or that holds any non-string element,
                    // rejects the whole payload.
                    if (list.ValueKind != JsonValueKind.Array || list.EnumerateArray().Any(DelegateCache.Instance.IsNotStringValue))
                        throw new InvalidDataException(Resources.Messages.Gq());

                    tagLists.Add(list.EnumerateArray()
                        .Select(DelegateCache.Instance.GetStringContent)
                        .Distinct(StringComparer.Ordinal)
                        .Order(StringComparer.Ordinal)
                        .ToArray());
                }

                // When both tag lists are present, they must match after deduplication and ordinal
                // sorting. Only the first one is stored.
                if (tagLists.Count > 1 && !tagLists[0].AsSpan().SequenceEqual(tagLists[1]))
                    throw new InvalidDataException(Resources.Messages.GR());

                if (tagLists.Count > 0)
                    details.Tags.AddRange(tagLists[0]);

                if (!string.IsNullOrEmpty(note))
                {
                    // A note is accepted only with a non-empty tag list and a non-empty key array
                    // containing no blank strings. A lone string key is not enough here.
                    if (tagLists.Count == 0
                        || tagLists[0].Length == 0
                        || !node.TryGetProperty(Resources.Messages.Gm(), out var requiredKeys)
                        || requiredKeys.ValueKind != JsonValueKind.Array
                        || requiredKeys.GetArrayLength() == 0
                        || requiredKeys.EnumerateArray().Any(DelegateCache.Instance.IsBlankString))
                        throw new InvalidDataException(Resources.Messages.Gr());

                    details.Notes.Add(note);
                }
                else if (tagLists.Count > 0 && tagLists[0].Length != 0)
                {
                    details.Labels.Add(Resources.Messages.GS());
                }

                // Non-string labels are kept as raw JSON text. Blank strings are skipped.
                if (node.TryGetProperty(Resources.Messages.cf(), out var label)
                    && label.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null)
                    && (label.ValueKind != JsonValueKind.String || !string.IsNullOrWhiteSpace(label.GetString())))
                    details.Labels.Add(label.ValueKind == JsonValueKind.String ? label.GetString() : label.GetRawText());

                break;

            default:
                // Any top-level or nested node that is not an array or object is rejected.
                throw new InvalidDataException(Resources.Messages.GM());
        }
    }

    private sealed record AccountValues(decimal? DailyPnl, decimal? UnrealizedPnl, decimal? NetLiquidation);

    private sealed partial class AccountEntryCache
    {
        private IReadOnlyDictionary<string, AccountValues> entries;

        private long refreshStamp;

        public System.Threading.SemaphoreSlim Gate => gate;

        /// <summary>
        /// The setter replaces the whole dictionary reference rather than editing it, so readers
        /// holding the old reference keep a consistent snapshot.
        /// </summary>
        public IReadOnlyDictionary<string, AccountValues> Entries
        {
            get => entries;
            set => entries = value;
        }
    }
}
