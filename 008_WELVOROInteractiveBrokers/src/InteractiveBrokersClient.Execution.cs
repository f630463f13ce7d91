/*
 * Matches broker execution payloads to locally known orders and keeps per-order fill totals. It
 * works against shared state: orderLinkStore, orderCache, clientIdsByOrderId, positionsByKey,
 * trackedOrders and dealVolumes. Order ids and client order ids from a payload are checked against
 * one another and against tracked positions, and any disagreement throws InvalidDataException
 * rather than being guessed at. The JSON readers accept a value under a main name or an alias and
 * reject payloads whose names carry differing values. Two helpers sort API exceptions into
 * refusals and not-sent failures using status codes.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using WELVORO.Core.LiveBroker;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient
{
    /// <summary>
    /// Despite its name, this returns an order id, not a volume. A positive payload order id that
    /// is linked to a close, or that belongs to a cached closing request, is returned at once,
    /// without any client-id checks. Otherwise the id comes from the client order id lookup,
    /// falling back to the payload id.
    /// </summary>
    private long ResolveClosingVolume(
        JsonElement payload,
        long expectedSymbolId,
        ProtoOATradeSide expectedSide,
        long expectedVolume,
        PositionSnapshot contract)
    {
        var executionOrderId = ReadOptionalLong(
            payload,
            Resources.Messages.OrderIdProperty(),
            Resources.Messages.OrderIdAliasProperty());
        var clientOrderId = ReadOptionalString(
            payload,
            Resources.Messages.ClientOrderIdProperty(),
            Resources.Messages.ClientOrderIdAliasProperty());

        // Because && binds tighter than ||, this reads as "linked to a close" OR "cached AND
        // IsClosingOrder".
        if (executionOrderId is > 0 &&
            (orderLinkStore.TryGetEntryIdForClose(executionOrderId.Value, out _) ||
             orderCache.TryGetValue(executionOrderId.Value, out var request) &&
             request.IsClosingOrder))
        {
            return executionOrderId.Value;
        }

        long? knownOrderId = null;
        if (!string.IsNullOrWhiteSpace(clientOrderId))
        {
            // Reverse lookup by value. Take(2) is enough to detect ambiguity: if orders 7 and 9
            // both map to "abc", two candidates come back and the call throws.
            var candidates = clientIdsByOrderId
                .Where(pair => pair.Value == clientOrderId)
                .Select(pair => pair.Key)
                .Distinct()
                .Take(2)
                .ToArray();
            if (candidates.Length > 1)
            {
                throw new InvalidDataException(
                    Resources.Messages.AmbiguousClientOrderIdPrefix() +
                    clientOrderId +
                    Resources.Messages.AmbiguousClientOrderIdSuffix());
            }

            if (candidates.Length == 1)
            {
                knownOrderId = candidates[0];
            }

            // Here positionsByKey is keyed by client order id. A tracked position with a different
            // symbol or side (compared as int) means the client id points at another contract.
            if (positionsByKey.TryGetValue(clientOrderId, out var tracked) &&
                (tracked.SymbolId != expectedSymbolId ||
                 tracked.Side != (int)expectedSide))
            {
                throw new InvalidDataException(
                    Resources.Messages.ClientOrderIdContractMismatchPrefix() +
                    clientOrderId +
                    Resources.Messages.ClientOrderIdContractMismatchSuffix());
            }
        }

        // When the payload carries an order id, it must be positive and agree with the id found
        // through the client id. For example, a payload id of 5 with a client id mapped to 6
        // throws.
        if (executionOrderId.HasValue &&
            (executionOrderId <= 0 ||
             knownOrderId.HasValue && knownOrderId != executionOrderId))
        {
            throw new InvalidDataException(
                Resources.Messages.ExecutionOrderIdMismatch());
        }

        // The client-id match takes precedence. If both ids are present, the check above has
        // already forced them to be equal.
        var resolvedOrderId = knownOrderId ?? executionOrderId;
        if (resolvedOrderId is not > 0)
        {
            throw new InvalidDataException(
                Resources.Messages.UnresolvedExecutionOrderPrefix() +
                (clientOrderId ?? Resources.Messages.MissingClientOrderIdPlaceholder()) +
                Resources.Messages.UnresolvedExecutionOrderSuffix());
        }

        // Reverse check: the client id already stored for the resolved order must not differ from
        // the payload's client id.
        if (!string.IsNullOrWhiteSpace(clientOrderId) &&
            clientIdsByOrderId.TryGetValue(resolvedOrderId.Value, out var knownClientOrderId) &&
            knownClientOrderId != clientOrderId)
        {
            throw new InvalidDataException(
                Resources.Messages.ClientOrderIdConflictPrefix() +
                resolvedOrderId.Value +
                Resources.Messages.ClientOrderIdConflictSuffix());
        }

        return resolvedOrderId.Value;
    }

    /// <summary>
    /// Returns true on a direct order id match. Otherwise it compares the payload's client id with
    /// the one stored for expectedOrderId. A blank or missing client id, or no stored entry, gives
    /// false.
    /// </summary>
    private bool MatchesStoredOrder(
        JsonElement payload,
        long expectedOrderId)
    {
        var executionOrderId = ReadOptionalLong(
            payload,
            Resources.Messages.OrderIdProperty(),
            Resources.Messages.OrderIdAliasProperty());
        if (executionOrderId == expectedOrderId)
        {
            return true;
        }

        var clientOrderId = ReadOptionalString(
            payload,
            Resources.Messages.ClientOrderIdProperty(),
            Resources.Messages.ClientOrderIdAliasProperty());
        if (string.IsNullOrWhiteSpace(clientOrderId))
        {
            return false;
        }

        return clientIdsByOrderId.TryGetValue(expectedOrderId, out var knownClientOrderId) &&
               clientOrderId == knownClientOrderId;
    }

    /// <summary>
    /// Fills are stored per order and then per deal id. Assignment, not addition, means a repeated
    /// message for the same deal does not count twice. Deals with a non-positive id or volume are
    /// ignored.
    /// </summary>
    private void RecordDealVolume(ProtoOADeal deal)
    {
        if (deal.OrderId <= 0)
        {
            return;
        }

        if (deal.DealId > 0 && deal.FilledVolume > 0)
        {
            dealVolumes.GetOrAdd(
                deal.OrderId,
                static _ => new ConcurrentDictionary<long, long>())[deal.DealId] = deal.FilledVolume;
        }
    }

    /// <summary>
    /// Takes the larger of the tracked order's own executed volume and the sum of its recorded deal
    /// fills. For example, order 300 against deals 100 + 150 gives 300. An order unknown to both
    /// maps gives 0.
    /// </summary>
    private long GetExecutedVolume(long orderId)
    {
        var orderVolume = trackedOrders.TryGetValue(orderId, out var activeOrder)
            ? activeOrder.ExecutedVolume
            : 0;
        var dealVolume = dealVolumes.TryGetValue(orderId, out var fills)
            ? fills.Values.Sum()
            : 0;
        return Math.Max(orderVolume, dealVolume);
    }

    /// <summary>
    /// Only non-blank string values count. The same text under both names is accepted because of
    /// the ordinal Distinct. Differing texts throw, and no value at all gives null.
    /// </summary>
    private static string? GetSingleStringProperty(JsonElement payload, params string[] names)
    {
        var values = names
            .Select(name => payload.TryGetProperty(name, out var value) &&
                            value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (values.Length > 1)
        {
            throw new InvalidDataException(
                Resources.Messages.ConflictingStringProperties());
        }

        return values.SingleOrDefault();
    }

    /// <summary>
    /// Absent or JSON-null names are skipped. A present value that cannot be parsed throws instead
    /// of being ignored, and all present names must parse to the same number.
    /// </summary>
    private static long? GetNullableLongProperty(JsonElement payload, params string[] names)
    {
        long? result = null;
        foreach (var name in names)
        {
            if (!payload.TryGetProperty(name, out var value) ||
                value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            {
                continue;
            }

            long? parsed;
            // Tagged ids of the form "number@tag" are accepted only under the two tagged property
            // names. There must be exactly one '@', neither first nor last, and NumberStyles.None
            // allows only digits before it. "123@x" gives 123, while "@x", "1@2@3" and "123@" give
            // null and so throw below.
            if ((name == Resources.Messages.TaggedOrderIdProperty() ||
                 name == Resources.Messages.TaggedOrderIdAliasProperty()) &&
                value.ValueKind == JsonValueKind.String &&
                value.GetString()!.Contains('@'))
            {
                var text = value.GetString()!;
                var separator = text.IndexOf('@');
                parsed = separator > 0 &&
                         text.IndexOf('@', separator + 1) < 0 &&
                         separator < text.Length - 1 &&
                         long.TryParse(
                             text.AsSpan(0, separator),
                             NumberStyles.None,
                             CultureInfo.InvariantCulture,
                             out var prefix)
                    ? prefix
                    : null;
            }
            else
            {
                // Every other value goes through ReadOptionalLong. A null result there is also
                // treated as malformed.
                parsed = ReadOptionalLong(payload, name);
            }

            if (parsed is null)
            {
                throw new InvalidDataException(
                    Resources.Messages.MalformedIntegerProperty());
            }

            if (result is not null && result != parsed)
            {
                throw new InvalidDataException(
                    Resources.Messages.ConflictingIntegerProperties());
            }

            result = parsed;
        }

        return result;
    }

    /// <summary>
    /// Accepts a string or an integral number; any other JSON kind throws. Blank text, the
    /// placeholder and the case-insensitive null marker are normalised to null. The seen flag makes
    /// a normalised null count as a value, so a placeholder under one name and a real login under
    /// the other conflict.
    /// </summary>
    private static string? GetLoginName(JsonElement payload)
    {
        string? result = null;
        var seen = false;
        foreach (var name in new[]
                 {
                     Resources.Messages.LoginNameProperty(),
                     Resources.Messages.LoginNameAliasProperty()
                 })
        {
            if (!payload.TryGetProperty(name, out var value) ||
                value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            {
                continue;
            }

            string text;
            if (value.ValueKind == JsonValueKind.String)
            {
                text = value.GetString()!;
            }
            else if (value.ValueKind == JsonValueKind.Number &&
                     value.TryGetInt64(out var number))
            {
                text = number.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                throw new InvalidDataException(
                    Resources.Messages.MalformedLoginName());
            }

            string? candidate = text;
            if (string.IsNullOrWhiteSpace(candidate) ||
                candidate == Resources.Messages.LoginNamePlaceholder() ||
                candidate.Equals(
                    Resources.Messages.LoginNameNullMarker(),
                    StringComparison.OrdinalIgnoreCase))
            {
                candidate = null;
            }

            if (seen && result != candidate)
            {
                throw new InvalidDataException(
                    Resources.Messages.ConflictingLoginNames());
            }

            seen = true;
            result = candidate;
        }

        return result;
    }

    /// <summary>
    /// A refusal is either flagged as a rejected submission or carries a refusal status code.
    /// Without a status code, only the flag can make this true.
    /// </summary>
    private static bool IsRefusalException(
        InteractiveBrokersApiException exception)
    {
        if (LiveBrokerExceptionData.IsSubmissionRejected(exception))
        {
            return true;
        }

        return exception.StatusCode is { } status &&
               LiveBrokerExceptionData.IsRefusalStatus((int)status);
    }

    /// <summary>
    /// Decided only by the status code, so an exception without one is never classed as not sent.
    /// </summary>
    private static bool IsNotSentException(
        InteractiveBrokersApiException exception)
    {
        return exception.StatusCode is { } status &&
               LiveBrokerExceptionData.IsNotSentStatus((int)status);
    }
}
