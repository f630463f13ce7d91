/*
 * Sets up shared caches, locks, intervals and field-name lists for the client, then supplies JSON
 * readers that accept several alias names for one field and reject payloads where those aliases
 * disagree. Timestamps are gathered from numeric and text fields, with the exact forms preferred
 * and every candidate required to agree. The rest supports background work and orders: the polling
 * loop runs on the client's cancellation token, execution ids are checked against a seen map, fees
 * are looked up by id, and a price is checked against the contract's banded tick sizes.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    /// <summary>
    /// Runs once before first use of the type, so every instance shares these caches, semaphores
    /// and name lists.
    /// </summary>
    static InteractiveBrokersClient()
    {
        SessionCacheLifetime = TimeSpan.FromSeconds(5);
        RequestTimeout = TimeSpan.FromMinutes(15);
        PacingWindow = TimeSpan.FromSeconds(90);
        // Cache keys compare without regard to case, while the lock maps below use ordinal,
        // case-sensitive keys.
        PortfolioCache = new ConcurrentDictionary<string, AccountEntryCache>(StringComparer.OrdinalIgnoreCase);
        AccountCache = new ConcurrentDictionary<string, AccountInfo>(StringComparer.OrdinalIgnoreCase);
        // Lazy defers the zone lookup until first use; the two ids are the IANA and Windows names
        // of the same zone.
        ExchangeTimeZone = new Lazy<TimeZoneInfo>(() => ResolveTimeZone(["America/New_York", "Eastern Standard Time"]));
        PositionFieldNames = [Resources.Messages.GD(), Resources.Messages.dM(), Resources.Messages.dl()];
        CashTagNames = [Resources.Messages.dL(), Resources.Messages.dk(), Resources.Messages.dl()];
        CashFlowFieldNames = [Resources.Messages.Gd(), Resources.Messages.dm(), Resources.Messages.GE()];
        PnlTagNames = [Resources.Messages.dl(), Resources.Messages.dM()];
        AccountTagNames = [Resources.Messages.Ge(), Resources.Messages.GF(), Resources.Messages.Gf(), Resources.Messages.GG(), Resources.Messages.Gg()];
        ExecutionTagNames = [Resources.Messages.GH(), Resources.Messages.Gh(), Resources.Messages.GI(), Resources.Messages.Gi(), Resources.Messages.GJ()];
        WatchdogInterval = TimeSpan.FromSeconds(45);
        PollInterval = TimeSpan.FromSeconds(5);
        ContractLookup = new ConcurrentDictionary<string, RequestPacer>(StringComparer.OrdinalIgnoreCase);
        EligibleVenueCodes = new HashSet<string>
        {
            Resources.Messages.ae(), Resources.Messages.aF(), Resources.Messages.af(), Resources.Messages.aG(),
            Resources.Messages.ag(), Resources.Messages.aH(), Resources.Messages.ah(), Resources.Messages.aI(),
            Resources.Messages.ai(), Resources.Messages.aJ(), Resources.Messages.aj(), Resources.Messages.aK(),
            Resources.Messages.ak(), Resources.Messages.aL(), Resources.Messages.al(), Resources.Messages.aM()
        };
        AccountLocks = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.Ordinal);
        ScopeGates = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.Ordinal);
        // AsyncLocal keeps a separate value for each asynchronous call flow, so a scope set in one
        // request does not leak into concurrent ones.
        CurrentRequestScope = new AsyncLocal<string>();
    }

    /// <summary>
    /// Missing, null and blank aliases are skipped, and a non-string value throws. Two present
    /// aliases must agree after optional trim and upper-casing, otherwise it throws. With
    /// normalize, " usd" and "USD" both become "USD"; without it they conflict. Returns null when
    /// no alias has text.
    /// </summary>
    private static string? ReadStringProperty(JsonElement element, bool normalize, params string[] names)
    {
        string? result = null;
        foreach (var name in names)
        {
            if (!element.TryGetProperty(name, out var property) || property.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
                continue;
            if (property.ValueKind != JsonValueKind.String)
                throw new InvalidDataException(Resources.Messages.fY() + name + Resources.Messages.fy());
            var text = property.GetString();
            if (string.IsNullOrWhiteSpace(text))
                continue;
            if (normalize)
                text = text.Trim().ToUpperInvariant();
            if (result != null && result != text)
                throw new InvalidDataException(Resources.Messages.fY() + name + Resources.Messages.fZ());
            result = text;
        }
        return result;
    }

    /// <summary>
    /// Distinct uses decimal equality, which ignores scale, so 1.0 and 1.00 count as one value.
    /// SingleOrDefault on an empty set yields null.
    /// </summary>
    private static decimal? ReadDecimalProperty(JsonElement element, params string[] names)
    {
        var values = names
            .Select(name => ReadNullableDecimal(element, name))
            .Where(value => value.HasValue)
            .Distinct()
            .ToArray();
        if (values.Length > 1)
            throw new InvalidDataException(Resources.Messages.fz());
        return values.SingleOrDefault();
    }

    /// <summary>
    /// The first two names are read as integers and always count as exact. The second pair may hold
    /// text, or a number for the last name only.
    /// </summary>
    private static ExactTime? ReadEpochTimestamp(JsonElement element)
    {
        var candidates = new List<(long Value, bool Exact)>();
        foreach (var name in new[] { Resources.Messages.GA(), Resources.Messages.Ga() })
        {
            var value = ReadOptionalLong(element, name);
            if (value.HasValue)
                candidates.Add((value.GetValueOrDefault(), true));
        }
        foreach (var name in new[] { Resources.Messages.GB(), Resources.Messages.Gb() })
        {
            if (!element.TryGetProperty(name, out var property) || property.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
                continue;
            if (property.ValueKind == JsonValueKind.Number && name == Resources.Messages.Gb())
            {
                candidates.Add((ReadOptionalLong(element, name).Value, true));
                continue;
            }
            if (property.ValueKind != JsonValueKind.String)
                throw new InvalidDataException(Resources.Messages.GC());
            var parsed = ParseTimestampMillis(property.GetString());
            if (!parsed.HasValue)
                throw new InvalidDataException(Resources.Messages.GC());
            var text = property.GetString()!.Trim();
            // Text counts as exact when it has a fractional part or is a 13-character integer. A
            // 10-character integer string parses but is marked inexact.
            var exact = text.Contains('.')
                || text.Length == 13 && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out _);
            candidates.Add((parsed.GetValueOrDefault(), exact));
        }
        if (candidates.Count == 0)
            return null;
        // The first exact candidate wins, falling back to the first found; all others must carry
        // the same millisecond value or the payload is rejected.
        var selected = candidates.FirstOrDefault(candidate => candidate.Exact);
        if (!selected.Exact)
            selected = candidates[0];
        if (candidates.Any(candidate => candidate.Value != selected.Value))
            throw new InvalidDataException(Resources.Messages.Gc());
        return new ExactTime(selected.Value, selected.Exact);
    }

    /// <summary>
    /// Stricter than ReadStringProperty: a blank alias throws rather than being skipped. Having no
    /// alias at all also fails the count check below, which is what keeps values[0] in range.
    /// </summary>
    private static string ReadUniqueString(string[] names, JsonElement payload)
    {
        var values = new List<string>();
        foreach (var name in names)
        {
            if (!payload.TryGetProperty(name, out var property) || property.ValueKind == JsonValueKind.Null)
                continue;
            if (property.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(property.GetString()))
                throw new InteractiveBrokersApiException(Resources.Messages.Gj(), null, null);
            values.Add(property.GetString()!.Trim().ToUpperInvariant());
        }
        if (values.Distinct(StringComparer.Ordinal).Count() != 1)
            throw new InteractiveBrokersApiException(Resources.Messages.GK(), null, null);
        return values[0];
    }

    /// <summary>
    /// Hands the client-wide token to the loop, so cancelling that source ends polling.
    /// </summary>
    private Task RunBackgroundLoopAsync()
    {
        return RunPollingLoopAsync(cancellationSource.Token);
    }

    /// <summary>
    /// An execution is new only while its id is not yet a key in seenExecutionIds.
    /// </summary>
    private bool IsNewExecution(long executionId)
    {
        return !seenExecutionIds.ContainsKey(executionId);
    }

    /// <summary>
    /// Uses the indexer with no fallback, so callers must already have stored a fee for this id.
    /// </summary>
    private LiveBrokerExecutionFee GetExecutionFee(long executionId)
    {
        return executionFees[executionId];
    }

    /// <summary>
    /// A null price means there is nothing to check. PriceIncrementRules must be non-empty and
    /// ordered by ascending LowerEdge.
    /// </summary>
    private static void ValidatePriceIncrement(double? price, string label, PositionSnapshot contract)
    {
        if (!price.HasValue)
            return;
        if (!double.IsFinite(price.Value) || price.Value <= 0d)
        {
            // The reported parameter name follows the label, so the error points at the argument
            // the caller actually passed.
            var parameterName = label == Resources.Messages.dy() ? Resources.Messages.DM() : Resources.Messages.DO();
            throw new ArgumentOutOfRangeException(parameterName, price.Value, Resources.Messages.EX() + label + Resources.Messages.Gk());
        }
        // The rest of the check uses decimal so the modulo below is exact, avoiding binary
        // rounding errors.
        var value = (decimal)price.Value;
        var rule = contract.PriceIncrementRules[0];
        // Moves to each next band while the price reaches its lower edge. With bands (0, 0.0001)
        // and (1, 0.01), a price of 2.5 uses 0.01 and passes, while 2.505 fails.
        for (var index = 1; index < contract.PriceIncrementRules.Count && value >= contract.PriceIncrementRules[index].LowerEdge; index++)
            rule = contract.PriceIncrementRules[index];
        if (value % rule.Increment != decimal.Zero)
        {
            throw new ArgumentException(
                Resources.Messages.EX() + label + Resources.Messages.Ex() + value.ToString(Resources.Messages.@do())
                + Resources.Messages.GL() + rule.Increment.ToString(Resources.Messages.@do())
                + Resources.Messages.Gl() + rule.LowerEdge.ToString(Resources.Messages.@do())
                + Resources.Messages.aE(),
                label == Resources.Messages.dy() ? Resources.Messages.DM() : Resources.Messages.DO());
        }
    }

    /// <summary>
    /// Null, NaN, both infinities, zero and negatives all return false.
    /// </summary>
    internal static bool IsPositiveFinite(double? value)
    {
        return value.HasValue && double.IsFinite(value.Value) && value.Value > 0d;
    }
}
