/*
 * Places protected entry orders (an entry plus stop-loss and take-profit levels) on Interactive
 * Brokers. Both public placement methods feed SubmitProtectedOrderAsync, which runs
 * PlaceProtectedOrderAsyncCore inside BrokerSubmissionGuard. The helpers read tolerant boolean
 * JSON fields, check protection prices against the trade side and a reference price, and collect
 * the accepted protective orders linked to given entry orders from trackedOrders, orderLinkStore
 * and orderCache. When configuration.CryptoOnly is set, the capability properties report no
 * protection support.
 */
using System.Text.Json;
using WELVORO.Core.Models;
using WELVORO.Core.LiveBroker;
using Resources;

namespace WELVORO.InteractiveBrokers;

/// <summary>Interactive Brokers implementation of the repository's live-broker surface.</summary>
public sealed partial class InteractiveBrokersClient :
   ILiveBrokerOwnedExitOrderProbe,
   ILiveBrokerEquityHistorySource,
   ILiveBrokerExecutionFeeSource,
   ILiveBrokerPositionUnrealizedPnlSource,
   ILiveBrokerProtectionOrderSource,
   ILiveBrokerPositionProtectionCapabilities,
   ILiveBrokerNativeProtectionExecutionSource,
   ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
   ILiveBrokerProtectionResizePolicy,
   ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
   ILiveBrokerAccountValuesSource,
   ILiveBrokerAccountPositions,
   ILiveBrokerCapabilityGate,
   IInteractiveBrokersClient,
   IInteractiveBrokersProtectedOrders,
   IDisposable
{
   /// <summary>
   /// Tries each name in order, and the first one present with a non-null value decides the result.
   /// A string is accepted only if bool.TryParse reads it, so "True" or "false" work. A number, an
   /// object or an unreadable string throws InvalidDataException naming that property. Returns
   /// false with parsed false when no name matches, every match is null, or obj is not an object.
   /// </summary>
   private static bool TryGetBoolProperty(
      JsonElement obj,
      out bool parsed,
      params string[] propertyNames)
   {
      parsed = false;
      for (int i = 0; i < propertyNames.Length; i++)
      {
         string propertyName = propertyNames[i];
         if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(propertyName, out JsonElement value))
            continue;
         switch (value.ValueKind)
         {
            case JsonValueKind.True:
               parsed = true;
               return true;
            case JsonValueKind.False:
               parsed = false;
               return true;
            case JsonValueKind.String:
               if (bool.TryParse(value.GetString(), out bool parsedText))
               {
                  parsed = parsedText;
                  return true;
               }
               // An unparsable string leaves the switch and reaches the throw below.
               break;
            case JsonValueKind.Null:
               // Null counts as absent, so the next name is tried instead of throwing.
               continue;
         }

         throw new InvalidDataException(Messages.FQ() + propertyName + Messages.FS());
      }

      return false;
   }

   /// <summary>
   /// Crypto-only mode reports None. Otherwise absolute prices are allowed for both market and
   /// pending entries, with a 30000 ms window for fill protection acknowledgement.
   /// </summary>
   public EntryProtectionCapabilities EntryProtectionCapabilities => configuration.CryptoOnly
      ? EntryProtectionCapabilities.None
      : new EntryProtectionCapabilities
      {
         MarketAbsolutePrices = true,
         PendingAbsolutePrices = true,
         FillProtectionAcknowledgementMs = 30000
      };

   public bool SupportsAmendPositionProtection => !configuration.CryptoOnly;

   public Task<ProtoOAExecutionEvent> PlaceProtectedMarketOrderAsync(
      long symbolId,
      ProtoOATradeSide side,
      long volume,
      BrokerEntryProtection entryProtection,
      string label = null,
      string comment = null,
      bool? enableExtendedHours = null,
      CancellationToken cancellationToken = default)
   {
      return SubmitProtectedOrderAsync(
         symbolId,
         ProtoOAOrderType.Market,
         side,
         volume,
         entryProtection,
         null,
         null,
         label,
         comment,
         enableExtendedHours,
         cancellationToken);
   }

   public Task<ProtoOAExecutionEvent> PlaceProtectedPendingOrderAsync(
      long symbolId,
      ProtoOAOrderType orderType,
      ProtoOATradeSide side,
      long volume,
      BrokerEntryProtection entryProtection,
      double? limitPrice = null,
      double? stopPrice = null,
      string label = null,
      string comment = null,
      bool? enableExtendedHours = null,
      CancellationToken cancellationToken = default)
   {
      // Market orders have their own entry point. The ArgumentException is wrapped by
      // MarkSubmissionNotSent before any submission is attempted.
      if (orderType == ProtoOAOrderType.Market)
         throw LiveBrokerExceptionData.MarkSubmissionNotSent(
            new ArgumentException("Market orders must use PlaceProtectedMarketOrderAsync."));

      return SubmitProtectedOrderAsync(
         symbolId,
         orderType,
         side,
         volume,
         entryProtection,
         limitPrice,
         stopPrice,
         label,
         comment,
         enableExtendedHours,
         cancellationToken);
   }

   private Task<ProtoOAExecutionEvent> SubmitProtectedOrderAsync(
      long conid,
      ProtoOAOrderType orderType,
      ProtoOATradeSide side,
      long volume,
      BrokerEntryProtection entryProtection,
      double? limitPrice,
      double? stopPrice,
      string label,
      string comment,
      bool? enableExtendedHours,
      CancellationToken cancellationToken)
   {
      // The symbolId from the public methods arrives here as conid. The guard supplies
      // requestContinuation to the core call.
      return BrokerSubmissionGuard.RunAsync(
         requestContinuation =>
            PlaceProtectedOrderAsyncCore(
               conid,
               orderType,
               side,
               volume,
               entryProtection,
               limitPrice,
               stopPrice,
               label,
               comment,
               enableExtendedHours,
               requestContinuation,
               cancellationToken),
         false);
   }

   /// <summary>
   /// Wraps ParseTradeRecords so callers receive a fresh list.
   /// </summary>
   private static List<(long, long?, string)> ParseOrderLinks(JsonElement element)
   {
      var links = new List<(long, long?, string)>();
      ParseTradeRecords(element, links);
      return links;
   }

   private static void ValidateAssetClass(PositionSnapshot instrument)
   {
      AssetClass assetClass = instrument.AssetClass;
      // Only options and futures are rejected. Every other asset class passes.
      bool unsupported = assetClass is AssetClass.Option or AssetClass.Future;
      if (unsupported)
         throw new NotSupportedException(Messages.FT());
   }

   private void ValidateProtectionLevels(
      PositionSnapshot instrument,
      ProtoOATradeSide side,
      double? stopLoss,
      double? takeProfit,
      double? referencePrice)
   {
      // Price increments are checked before the ordering checks.
      ValidatePriceIncrement(instrument, takeProfit, stopLoss);
      if (stopLoss.HasValue)
      {
         // Nullable comparisons return false when takeProfit is null, so this check only fires
         // when both levels are set. For a buy, stop 101 with take-profit 99 is inverted, and
         // equal values are inverted too.
         bool inverted = side == ProtoOATradeSide.Buy
            ? stopLoss >= takeProfit
            : stopLoss <= takeProfit;
         if (inverted)
            throw new ArgumentException(Messages.Ft());
      }

      if (referencePrice.HasValue)
      {
         // A buy needs stop < reference < take-profit, and a sell needs the reverse. A missing
         // level compares false and is skipped. For example, a buy with reference 100 and stop 100
         // is rejected.
         bool wrongSide = side == ProtoOATradeSide.Buy
            ? stopLoss >= referencePrice || takeProfit <= referencePrice
            : stopLoss <= referencePrice || takeProfit >= referencePrice;
         if (wrongSide)
            throw new ArgumentException(Messages.FU());
      }
   }

   private Trading.OrderSnapshot[] CollectProtectiveOrders(long conid, IReadOnlyList<long> entryOrderIds)
   {
      HashSet<long> entryIds = entryOrderIds.ToHashSet();
      var protectiveOrders = new List<Trading.OrderSnapshot>();
      foreach (TrackedOrderSnapshot order in trackedOrders.Values)
      {
         // Only accepted orders on the same conid can count as protection.
         if (order.Conid != conid || order.Status != ProtoOAOrderStatus.OrderStatusAccepted)
            continue;

         long entryOrderId = 0L;
         // A link in orderLinkStore takes precedence over ParentOrderId. Either one must point at
         // one of the requested entry ids, or the order is skipped.
         if (orderLinkStore.TryGetEntryIdForClose(order.OrderId, out long linkedEntryId) && entryIds.Contains(linkedEntryId))
            entryOrderId = linkedEntryId;
         else if (order.ParentOrderId is long parentOrderId && parentOrderId > 0L && entryIds.Contains(parentOrderId))
            entryOrderId = parentOrderId;
         if (entryOrderId <= 0L)
            continue;

         // Clamped at zero. For example, volume 100 with 40 executed leaves 60, and a fully
         // executed order is dropped.
         long remainingVolume = Math.Max(0L, order.Volume - order.ExecutedVolume);
         if (remainingVolume <= 0L)
            continue;

         bool isStopType = order.OrderType is ProtoOAOrderType.Stop or ProtoOAOrderType.StopLimit;
         // An order counts as a stop loss if its parsed type is a stop type, if its raw type text
         // matches, or if its cached request was recorded as StopLoss. Anything else gets the
         // other role and reports its limit price.
         bool isStopLoss = isStopType
            || order.RawOrderType.Contains(Messages.Cu(), StringComparison.OrdinalIgnoreCase)
            || order.RawOrderType.Contains(Messages.Fu(), StringComparison.OrdinalIgnoreCase)
            || (orderCache.TryGetValue(order.OrderId, out CachedOrderRequest request)
               && request.ProtectionKind == ProtectiveKind.StopLoss);
         string role = isStopLoss ? Messages.CU() : Messages.CV();
         double? price = isStopLoss ? order.StopPrice : order.LimitPrice;
         protectiveOrders.Add(new Trading.OrderSnapshot(
            order.OrderId,
            entryOrderId,
            role,
            order.RawOrderType,
            price,
            remainingVolume,
            order.ExecutedVolume,
            order.OcaGroupId));
      }

      // Sorting by entry id and then order id makes the output order independent of dictionary
      // enumeration.
      return protectiveOrders
         .OrderBy(snapshot => snapshot.EntryOrderId)
         .ThenBy(snapshot => snapshot.OrderId)
         .ToArray();
   }
}
