/*
 * Sets the shared timeouts, delays, known cash-flow codes and market time zone once, when the type
 * is first used. It also formats prices, turns request payload dictionaries into JSON strings, and
 * delivers queued trade-print batches to subscribers. SerializePayload hands each value to
 * ToJsonNode, which calls itself for nested dictionaries and sequences. DispatchTradePrints
 * empties pendingTradePrints, keeping pendingCount in step, and clears dispatchActive when it
 * finishes so that ScheduleTradeFlush can start another pass.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;

using Microsoft.Extensions.Logging;

using Messages = Resources.Messages;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerLatestQuoteSource, ILiveBrokerCapabilityGate, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy
{
  /// <summary>
  /// Initializes the shared timing values, the known cash-flow codes and the market time zone.
  /// </summary>
  static AlpacaClient()
  {
    MarketCloseTimeOfDay = TimeSpan.FromHours(16);
    StaleDataThreshold = TimeSpan.FromSeconds(75);
    HeartbeatInterval = TimeSpan.FromMinutes(1);
    RetryBaseDelay = TimeSpan.FromMilliseconds(100);
    RegularSessionEnd = TimeSpan.FromMilliseconds(250);
    ConnectTimeout = TimeSpan.FromSeconds(10);
    AuthTimeout = TimeSpan.FromSeconds(10);
    SubscribeTimeout = TimeSpan.FromSeconds(10);
    CloseTimeout = TimeSpan.FromSeconds(10);
    // The ordinal comparer makes code lookups exact and case-sensitive, and any duplicate code is
    // stored only once.
    KnownCashFlowCodes = new HashSet<string>(StringComparer.Ordinal)
    {
      Messages.cc(), Messages.J(), Messages.j(), Messages.Z(), Messages.cp(), Messages.Et(),
      Messages.bZ(), Messages.cD(), Messages.EU(), Messages.Cz(), Messages.cQ(), Messages.Eu(),
      Messages.EV(), Messages.Ev(), Messages.EW(), Messages.Ew(), Messages.by(), Messages.cL(), Messages.cl(),
    };
    marketTimeZone = FindMarketTimeZone();
  }

  /// <summary>
  /// Formats a price after rounding it through nano units.
  /// </summary>
  private static string FormatPrice(decimal value) { return FromNanoUnits(ToNanoUnits(value)).ToString(Messages.ET(), CultureInfo.InvariantCulture); }

  /// <summary>
  /// Serializes a request payload to a JSON string.
  /// </summary>
  /// <param name="payload">Parameter payload.</param>
  /// <returns>Operation result.</returns>
  private static string SerializePayload(IReadOnlyDictionary<string, object> payload)
  {
    var json = new JsonObject();
    foreach (var (key, value) in payload)
    {
      // A null payload value still writes its key, with a JSON null as the value.
      json[key] = ToJsonNode(value);
    }

    return json.ToJsonString();
  }

  /// <summary>
  /// Converts a payload value to a JSON node.
  /// </summary>
  /// <param name="value">Parameter value.</param>
  /// <returns>Operation result.</returns>
  private static JsonNode? ToJsonNode(object? value)
  {
    switch (value)
    {
      case null:
        return null;
      case JsonNode node:
        // A JsonNode can belong to only one parent, so the value is cloned. Adding the caller's
        // node directly would throw if it is already attached elsewhere.
        return node.DeepClone();
      case JsonElement element:
        // Parsing the raw text again gives a new node that is not tied to the element's
        // JsonDocument.
        return JsonNode.Parse(element.GetRawText());
      case string text:
        return JsonValue.Create(text);
      case bool flag:
        return JsonValue.Create(flag);
      case int intValue:
        return JsonValue.Create(intValue);
      case long longValue:
        return JsonValue.Create(longValue);
      case float floatValue:
        return JsonValue.Create(floatValue);
      case double doubleValue:
        return JsonValue.Create(doubleValue);
      case decimal decimalValue:
        return JsonValue.Create(decimalValue);
      case DateTime dateTime:
        return JsonValue.Create(dateTime);
      case DateTimeOffset dateTimeOffset:
        return JsonValue.Create(dateTimeOffset);
      case Enum enumValue:
        // Enums are written by name, so a member named Buy becomes "Buy" and not its numeric
        // value.
        return JsonValue.Create(enumValue.ToString());
      case IReadOnlyDictionary<string, object> dictionary:
      {
        var json = new JsonObject();
        foreach (var (key, item) in dictionary)
        {
          json[key] = ToJsonNode(item);
        }

        return json;
      }
      // Covariance lets arrays and lists of reference types match here. For example, a string[]
      // becomes a JSON array of strings.
      case IEnumerable<object> items:
      {
        var array = new JsonArray();
        foreach (var item in items)
        {
          array.Add(ToJsonNode(item));
        }

        return array;
      }
      default:
        // Any other type is written as an invariant-culture string. For example, a short with
        // value 5 becomes "5".
        return JsonValue.Create(Convert.ToString(value, CultureInfo.InvariantCulture));
    }
  }

  /// <summary>
  /// Delivers queued trade-print batches to the subscribers of the active subscription.
  /// </summary>
  /// <param name="state">Parameter state.</param>
  private void DispatchTradePrints(object state)
  {
    try
    {
      while (pendingTradePrints.TryDequeue(out var entry))
      {
        // The count drops for every entry taken from the queue, including entries skipped below,
        // so it keeps matching the queue length.
        Interlocked.Decrement(ref pendingCount);
        lock (depthLock)
        {
          // Entries from an older subscription, entries received after disposal, and entries for
          // symbols no longer in OrderSymbolIds are dropped. The check runs under depthLock, but
          // handlers run after the lock is released.
          if (isDisposed || entry.Item1 != activeSubscriptionId || !OrderSymbolIds.ContainsKey(entry.Item2.SymbolId))
          {
            continue;
          }
        }

        // Taking a snapshot of the delegates lets each handler be called and guarded on its own.
        var handlers = tradePrintsReceivedHandlers?.GetInvocationList() ?? Array.Empty<Delegate>();
        for (var i = 0; i < handlers.Length; i++)
        {
          var handler = (EventHandler<TradePrintBatch>)handlers[i];
          try
          {
            handler(this, entry.Item2);
          }
          catch (Exception ex)
          {
            // A handler that throws is logged, and the remaining handlers still receive the batch.
            logger?.LogError(ex, Messages.EX());
          }
        }
      }
    }
    finally
    {
      Interlocked.Exchange(ref dispatchActive, 0);
      // Batches queued after the loop ended but before the flag was cleared would otherwise wait
      // until the next enqueue, so another flush is scheduled.
      if (!pendingTradePrints.IsEmpty)
      {
        ScheduleTradeFlush();
      }
    }
  }
}
