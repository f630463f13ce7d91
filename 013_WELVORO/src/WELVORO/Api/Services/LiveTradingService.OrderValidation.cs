/*
 * Checks and prepares orders before they reach a live broker session, and builds the labels
 * attached to them. A quantity is checked against the session's broker-native quantity contract
 * and then converted to a transport value. Extended-hours requests the selected broker cannot
 * carry are rejected, and an entry order's protection is translated into a broker form after the
 * broker's capabilities are checked. Stored protection requirements for a broker order are found
 * through three session maps, with later hits cached under the broker order id, and are used to
 * report which required levels are missing. Labels are kept within 50 characters and kept distinct
 * from manual chart labels.
 */
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using TradingVenueIds = WELVORO.Core.LiveBroker.TradingVenueIds;

namespace WELVORO.Api.Services;
public sealed partial class LiveTradingService : 
    IDisposable,
    IAccountFiguresTargetSource,
    INotificationActionExecutor
{
    /// <summary>
    /// Stops at the first failed rule and returns false with a message in error. transportQuantity
    /// is only meaningful when the method returns true.
    /// </summary>
    private static bool ValidateQuantity(
        LiveSessionEntry session,
        decimal nativeQuantity,
        out long transportQuantity,
        out string error)
    {
        transportQuantity = 0;
        error = string.Empty;
        if (nativeQuantity <= 0m)
        {
            error = "Quantity must be greater than zero.";
            return false;
        }
        LiveBrokerQuantityContract contract = session.QuantityContract;
        if (contract is null)
        {
            error = $"Broker-native quantity contract is not available for {session.Symbol}.";
            return false;
        }
        if (nativeQuantity < contract.MinimumQuantity)
        {
            error = $"Quantity {nativeQuantity} {contract.QuantityUnit} for {session.Symbol} cannot be submitted. Broker-native minimum quantity is {contract.MinimumQuantity}.";
            return false;
        }
        if (nativeQuantity > contract.MaximumQuantity)
        {
            error = $"Quantity {nativeQuantity} {contract.QuantityUnit} for {session.Symbol} cannot be submitted. Broker-native maximum quantity is {contract.MaximumQuantity}.";
            return false;
        }
        // Quantities must sit on the step grid that starts at the minimum. For example, with
        // minimum 0.01 and step 0.01, a quantity of 0.03 gives 0.02 % 0.01 = 0 and passes, while
        // 0.015 leaves 0.005 and is rejected.
        if ((nativeQuantity - contract.MinimumQuantity) % contract.QuantityStep != 0m)
        {
            error = $"Quantity {nativeQuantity} {contract.QuantityUnit} for {session.Symbol} cannot be submitted. Broker-native quantity step is {contract.QuantityStep}, starting at {contract.MinimumQuantity}.";
            return false;
        }

        // Only InvalidOperationException and OverflowException from the conversion become error
        // text. Any other exception propagates to the caller.
        try
        {
            transportQuantity = contract.ConvertNativeToTransport(nativeQuantity, session.Symbol.ToString());
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or OverflowException)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Reports failure by throwing instead of returning a value. An EnableExtendedHours that is
    /// null or false passes without any check.
    /// </summary>
    private static void ValidateExtendedHours(LiveSessionEntry session, Order order)
    {
        if (order.EnableExtendedHours != true)
        {
            return;
        }

        // Accepted only when the normalized broker id is Alpaca and the order type is Market or
        // Limit. Every other combination throws.
        bool supported = TradingVenueIds.IsAlpaca(TradingVenueIds.Normalize(session.Request.BrokerId))
            && order.Type is (OrderType.Market or OrderType.Limit);
        if (supported)
        {
            return;
        }

        throw new InvalidOperationException(
            $"Extended-hours stock orders are not supported for order {order.Id} of type {order.Type} on the selected broker.");
    }

    /// <summary>
    /// Returns null for non-entry orders, for orders without protection, and for orders marked
    /// explicitly unprotected. Otherwise it returns the translated protection or throws.
    /// </summary>
    private BrokerEntryProtection? BuildBrokerEntryProtection(
        LiveSessionEntry session,
        Order order)
    {
        if (order.Intent != OrderIntent.Entry)
        {
            return null;
        }

        EntryProtection? protection = order.EntryProtection;
        if (protection is null)
        {
            return null;
        }

        if (protection.Mode == EntryProtectionMode.ExplicitlyUnprotected)
        {
            return null;
        }

        BrokerEntryProtection translated = protection.Mode switch
        {
            EntryProtectionMode.FillRelativeDistances => BrokerEntryProtection.RelativeDistances(
                protection.StopLoss,
                protection.TakeProfit),
            EntryProtectionMode.AbsolutePrices => BrokerEntryProtection.AbsolutePrices(
                protection.StopLoss,
                protection.TakeProfit),
            _ => throw new InvalidOperationException($"Entry protection mode {protection.Mode} is not supported for order {order.Id}.")
        };

        // A session without a broker client is checked against EntryProtectionCapabilities.None.
        EntryProtectionCapabilities capabilities =
            session.BrokerClient?.EntryProtectionCapabilities ?? EntryProtectionCapabilities.None;

        // This runs after translation, so an unknown protection mode throws before the order's own
        // requirements are checked.
        if (!CanCarryEntryProtection(order))
        {
            throw new InvalidOperationException(
                $"Entry protection for order {order.Id} cannot be sent to the broker."
                + " The order does not satisfy the entry protection requirements.");
        }

        // Market orders are checked against market capabilities, and every other order type is
        // checked against pending capabilities.
        bool supported = order.Type switch
        {
            OrderType.Market => capabilities.SupportsMarket(translated.Kind),
            _ => capabilities.SupportsPending(translated.Kind)
        };

        if (!supported)
        {
            throw new InvalidOperationException(
                $"{GetBrokerDisplayName(session)} does not support entry protection mode {translated.Kind} for {order.Type} order {order.Id}.");
        }

        return translated;
    }

    /// <summary>
    /// Searches the broker-order map first, then the label map, then the tracked order whose
    /// BrokerOrderId matches. Hits from the second and third paths are cached under the broker
    /// order id, so later lookups succeed on the first path. An orderId of zero or less can only
    /// match by label.
    /// </summary>
    private static bool TryLoadTrackedOrder(
        LiveSessionEntry session,
        long orderId,
        string brokerLabel,
        out ProtectionRequirements requirements)
    {
        // The out parameter must be assigned on every path. Its value is only meaningful when the
        // method returns true.
        requirements = default!;
        if (orderId > 0
            && session.ProtectionRequirementsByBrokerOrder.TryGetValue(orderId, out requirements))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(brokerLabel)
            && session.ProtectionRequirementsByLabel.TryGetValue(brokerLabel, out requirements))
        {
            if (orderId > 0)
            {
                session.ProtectionRequirementsByBrokerOrder[orderId] = requirements;
            }
            return true;
        }

        if (orderId <= 0)
        {
            return false;
        }

        // Scans every tracked order and takes the first match in enumeration order.
        long? localOrderId = session.TrackedOrders
            .Where(entry => entry.Value.BrokerOrderId == orderId)
            .Select(entry => (long?)entry.Key)
            .FirstOrDefault();
        if (localOrderId.HasValue
            && session.ProtectionRequirementsByLocalOrder.TryGetValue(localOrderId.Value, out requirements))
        {
            session.ProtectionRequirementsByBrokerOrder[orderId] = requirements;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns null when no requirements are tracked, when the order is intentionally unprotected,
    /// or when nothing required is missing. A null brokerLabel simply skips the label lookup.
    /// </summary>
    private static string? DescribeMissingProtection(
        LiveSessionEntry session,
        long orderId,
        ProtectionLevels levels,
        string? brokerLabel = null)
    {
        if (!TryLoadTrackedOrder(session, orderId, brokerLabel!, out ProtectionRequirements requirements))
        {
            return null;
        }

        if (requirements.IsIntentionallyUnprotected)
        {
            return null;
        }

        // If both levels are required and neither is set, the message ends with "stop loss, take
        // profit."
        var validationIssues = new List<string>(2);

        if (requirements.RequiresStopLoss && !levels.StopLoss.HasValue)
        {
            validationIssues.Add("stop loss");
        }

        if (requirements.RequiresTakeProfit && !levels.TakeProfit.HasValue)
        {
            validationIssues.Add("take profit");
        }

        return validationIssues.Count == 0
            ? null
            : FormatOrderProtectionIssue(
                session,
                orderId,
                "Position is missing broker-native protection: " + string.Join(", ", validationIssues) + ".");
    }

    /// <summary>
    /// An order counts as manual when manualLabel is set or strategyName is blank. With the default
    /// prefix and accountId 42, a manual label is always "WELVORO-42-MANUAL" and the instance key
    /// is ignored. Other prefixes get "Manual" with a required instance key.
    /// </summary>
    internal static string BuildOrderLabel(
        long accountId,
        string strategyName,
        string instanceKey,
        string brokerPrefix = "WELVORO-",
        bool includeInstanceKey = false,
        bool manualLabel = false)
    {
        bool isManual = manualLabel || string.IsNullOrWhiteSpace(strategyName);
        string prefix = $"{brokerPrefix}{accountId}-";
        if (isManual)
        {
            if (string.Equals(brokerPrefix, "WELVORO-", StringComparison.Ordinal))
            {
                return prefix + "MANUAL";
            }

            return BuildLabelWithinLimit(prefix, "Manual", instanceKey, true);
        }

        string strategyPart = NormalizeLabelPart(strategyName);
        string foundationalKey = BuildLabelWithinLimit(prefix, strategyPart, instanceKey, includeInstanceKey);

        // Strategy labels must not be mistaken for manual chart labels.
        if (BrokerOrderLabelRules.IsManualChartRest(foundationalKey.Substring(prefix.Length)))
        {
            // The leading "S" changes the part after the prefix so it no longer reads as a manual
            // chart label.
            foundationalKey = BuildLabelWithinLimit(prefix, "S" + strategyPart, instanceKey, includeInstanceKey);
        }

        return foundationalKey;
    }

    /// <summary>
    /// With requireInstanceKey set, the key is kept and the name is shortened. Otherwise the name
    /// is kept and the key fills whatever space is left.
    /// </summary>
    private static string BuildLabelWithinLimit(
        string prefix,
        string name,
        string instanceKey,
        bool requireInstanceKey)
    {
        // Local order comments are limited to 50 characters.
        const int maxOrderCommentLength = 50;
        if (requireInstanceKey && !string.IsNullOrWhiteSpace(instanceKey))
        {
            string key = NormalizeLabelPart(instanceKey);
            // Leaves room for the hyphen and at least one name character. With the 11-character
            // prefix "WELVORO-42-", a key can be up to 37 characters.
            int maxKeyLength = Math.Max(1, maxOrderCommentLength - prefix.Length - 2);
            if (key.Length > maxKeyLength)
            {
                key = key.Substring(0, maxKeyLength);
            }

            string suffix = "-" + key;
            // Continuing that example with a 37-character key, the suffix takes 38 characters and
            // the name is cut to 1. Math.Max keeps at least one name character even when the
            // prefix is very long, so the label can then exceed 50 characters.
            int maxNameLength = Math.Max(1, maxOrderCommentLength - prefix.Length - suffix.Length);
            if (name.Length > maxNameLength)
            {
                name = name.Substring(0, maxNameLength);
            }

            return prefix + name + suffix;
        }

        if (name.Length > maxOrderCommentLength - prefix.Length)
        {
            name = name.Substring(0, maxOrderCommentLength - prefix.Length);
        }

        string label = prefix + name;
        // One character is reserved for the hyphen. For example, an 11-character prefix plus a
        // 30-character name gives 41 characters, so 8 remain and the key is cut to 8, giving a
        // total of 50. If the name fills all 39 available characters, remaining is -1 and the key
        // is dropped.
        int remaining = maxOrderCommentLength - label.Length - 1;
        if (!string.IsNullOrWhiteSpace(instanceKey) && remaining >= 1)
        {
            string key = NormalizeLabelPart(instanceKey);
            label = label + "-" + (key.Length > remaining ? key.Substring(0, remaining) : key);
        }

        return label;
    }
}
