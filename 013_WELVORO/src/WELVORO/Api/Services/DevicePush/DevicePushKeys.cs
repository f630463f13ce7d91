/*
 * Derives a dedupe key for a device push from its type and JSON payload: each known type joins
 * chosen payload fields into a prefixed string, which is then passed to Hash, so a repeated alert
 * gives the same key.
 */
namespace WELVORO.Api.Services.DevicePush;

using System.Text.Json;

/// Shared canonical device push-key derivation: the dedupe key is derived from the
/// alert payload itself, so a repeated alert yields the same key.
public static partial class DevicePushKeys
{
    public static string? For(string type, JsonElement payload)
    {
        // For signal_transition, transition.id wins when present, else alert_id and fired_at are
        // used; session_state lowercases account_id so case differences map to one key.
        string? key = type switch
        {
            "signal_transition" => payload.TryGetProperty("transition", out var transition)
                    && transition.TryGetProperty("id", out var id)
                ? "signal:" + id.GetString()
                : "signal:" + Norm(payload, "alert_id") + "|" + Norm(payload, "fired_at"),
            "action_push" => "action:" + Norm(payload, "session_id") + "|" + Norm(payload, "account_id"),
            "threshold_gap" => "threshold_gap:" + Norm(payload, "item_id") + "|" + Norm(payload, "fired_at"),
            "smart_quote" => $"smartquote:{Norm(payload, "quote")}|{Norm(payload, "in_band")}|{Norm(payload, "pending_placed")}|{Norm(payload, "algorithm_inputs_hash")}",
            "session_state" => $"state:{Norm(payload, "session_id")}|{Norm(payload, "state")}|{Norm(payload, "account_id").ToLowerInvariant()}",
            _ => null,
        };
        // Unknown types yield no key at all.
        if (key == null) return null;
        return Hash(key);
    }

    static string Norm(JsonElement m, string k)
    {
        if (!m.TryGetProperty(k, out var v)) return "";
        // Strings come unquoted and other kinds as raw JSON, so 5 and "5" both give "5"; a missing
        // field gives an empty string.
        return (v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText()) ?? "";
    }
}
