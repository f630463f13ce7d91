/*
 * Derives a short, stable identifier from a live session start request and its venue connection
 * options. The request is serialized to JSON. ConvertJsonValue and ReadJsonObject then rebuild it
 * as nested ordinal-sorted dictionaries and lists, dropping properties by name according to a
 * StrategyIdentityScope that each level picks for its children. The venue fields are normalized
 * separately, and the whole map is serialized again and hashed with SHA-256. Inputs that differ
 * only in dropped properties, key order or account code case therefore yield the same fingerprint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.LiveBroker;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    /// <summary>
    /// Returns a 16-character lowercase hex string; equal identity maps always give equal strings.
    /// </summary>
    internal static string ComputeSessionFingerprint(
        LiveSessionStartRequest request,
        LiveVenueConnectionOptions venueOptions)
    {
        var requestElement = System.Text.Json.JsonSerializer.SerializeToElement(
            request,
            Serialization.WelvoroJsonSerializerContext.Default.LiveSessionStartRequest);
        // Ordinal-sorted keys keep the serialized text independent of insertion order, and the
        // version value is hashed too. A blank account code becomes null and any other is trimmed
        // and upper-cased, so " abc " and "ABC" hash alike.
        var identity = new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["version"] = 2,
            ["request"] = ConvertJsonValue(requestElement, StrategyIdentityScope.Request),
            ["venueOptions"] = new SortedDictionary<string, object?>(StringComparer.Ordinal)
            {
                ["providerId"] = TradingVenueIds.Normalize(venueOptions.ProviderId),
                ["accountId"] = venueOptions.AccountId,
                ["accountCode"] = string.IsNullOrWhiteSpace(venueOptions.AccountCode)
                    ? null
                    : venueOptions.AccountCode.Trim().ToUpperInvariant(),
                ["isDemo"] = venueOptions.IsDemo
            }
        };
        // A blank or missing instance key leaves the map unchanged, while a non-blank one adds a
        // key and so changes the fingerprint.
        if (!string.IsNullOrWhiteSpace(request.InstanceKey))
        {
            identity["instanceKey"] = request.InstanceKey.Trim();
        }

        var canonical = JsonSerializer.Serialize(identity);
        // The 64-character hex of the SHA-256 digest is cut to its first 16 characters (64 bits)
        // and lowercased.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)))[..16].ToLowerInvariant();
    }

    private static object? ConvertJsonValue(
        JsonElement value,
        StrategyIdentityScope scope = StrategyIdentityScope.Other)
    {
        // Arrays keep their element order and pass the parent's scope to each element; only object
        // properties are sorted.
        return value.ValueKind switch
        {
            JsonValueKind.Object => ReadJsonObject(value, scope),
            JsonValueKind.Array => value.EnumerateArray().Select(v => ConvertJsonValue(v, scope)).ToList(),
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => NormalizeJsonNumber(value),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null => null,
            JsonValueKind.Undefined => null,
            _ => value.GetRawText()
        };
    }

    private static SortedDictionary<string, object?> ReadJsonObject(
        JsonElement value,
        StrategyIdentityScope scope)
    {
        // Each property's value is read in a scope chosen below, so a filter tied to one scope
        // acts only at the levels that scope reaches.
        var result = new SortedDictionary<string, object?>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
        {
            var name = property.Name;
            // These two names are dropped at every level, whatever the scope.
            if (name == Localization.Messages.cec() || name == Localization.Messages.aBW())
            {
                continue;
            }
            if (scope == StrategyIdentityScope.Request && name == Localization.Messages.cER())
            {
                continue;
            }
            if (scope == StrategyIdentityScope.Request &&
                (name == Localization.Messages.aBn() || name == Localization.Messages.aBO()))
            {
                continue;
            }
            if (scope == StrategyIdentityScope.Request && name == Localization.Messages.ceI())
            {
                continue;
            }
            if ((scope == StrategyIdentityScope.Request || scope == StrategyIdentityScope.VenueOptions) &&
                name == Localization.Messages.ceM())
            {
                continue;
            }
            // Applies only inside items of the request's CurrencyRoutes array.
            if (scope == StrategyIdentityScope.CurrencyRoute &&
                (name == Localization.Messages.Tq() ||
                 name == Localization.Messages.CUY() ||
                 name == Localization.Messages.CVK()))
            {
                continue;
            }
            // Only object items survive, each read in CurrencyRoute scope; if none do, the key is
            // omitted, so an empty array matches an absent property.
            if (scope == StrategyIdentityScope.Request &&
                name == "CurrencyRoutes" &&
                property.Value.ValueKind == JsonValueKind.Array)
            {
                var routes = property.Value.EnumerateArray()
                    .Where(item => item.ValueKind == JsonValueKind.Object)
                    .ToArray();
                if (routes.Length != 0)
                {
                    result[name] = routes
                        .Select(item => ConvertJsonValue(item, StrategyIdentityScope.CurrencyRoute))
                        .ToList();
                }
                continue;
            }
            // Empty graph-definition or route arrays are dropped in any scope, so [] and a missing
            // property hash alike.
            if ((name == "bundleGraphDefinition" || name == "sessionGraphDefinition" || name == "CurrencyRoutes") &&
                property.Value.ValueKind == JsonValueKind.Array &&
                property.Value.GetArrayLength() == 0)
            {
                continue;
            }
            // This name is dropped only when its value is null; other values are kept.
            if (name == Localization.Messages.CtQ() && property.Value.ValueKind == JsonValueKind.Null)
            {
                continue;
            }
            if (OpeningDealKinds.Contains(name))
            {
                continue;
            }
            if (scope == StrategyIdentityScope.VenueOptions && ExcludedKeys.Contains(name))
            {
                continue;
            }
            // Parameters survive only if some object item has a property; then every object item,
            // empty ones included, is kept in Other scope. For example, [{}, {"a":1}] keeps both
            // items while [{}] drops the key.
            if (scope == StrategyIdentityScope.Request &&
                name == "Parameters" &&
                property.Value.ValueKind == JsonValueKind.Array)
            {
                var bound = property.Value.EnumerateArray()
                    .Where(item => item.ValueKind == JsonValueKind.Object)
                    .ToArray();
                if (bound.Any(item => item.EnumerateObject().Any()))
                {
                    result[name] = bound.Select(item => ConvertJsonValue(item)).ToList();
                }
                continue;
            }
            // Scope reaches one level down. Graph definitions under the request get
            // GraphDefinition, and ClosingDealKinds names under the request or the three names
            // under a graph definition get VenueOptions. Everything else falls back to Other,
            // where only the scope-free filters apply.
            var propertyScope = scope == StrategyIdentityScope.Request &&
                                (name == "bundleGraphDefinition" || name == "sessionGraphDefinition")
                ? StrategyIdentityScope.GraphDefinition
                : (scope == StrategyIdentityScope.Request && ClosingDealKinds.Contains(name)) ||
                  (scope == StrategyIdentityScope.GraphDefinition &&
                   (name == Localization.Messages.aBH() ||
                    name == Localization.Messages.abg() ||
                    name == Localization.Messages.abH()))
                    ? StrategyIdentityScope.VenueOptions
                    : StrategyIdentityScope.Other;
            result[name] = ConvertJsonValue(property.Value, propertyScope);
        }
        return result;
    }
}
