using System.Text;
using System.Text.Json;
using WELVORO.Api.Models;

namespace WalkForwardAudit;

/// <summary>
/// Reads one text message of a worker's WebSocket session. Each message is a
/// <see cref="KeyValueEnvelope{TKey,TValue}"/>: the worker acknowledges a subscription by echoing
/// it (the subscribe name and the session id); a message named by <c>key</c> carries a payload that
/// <c>transform</c> turns into the text handed on. Anything else is dropped.
/// </summary>
internal static class PayloadCodec
{
    public static byte[]? DecodeSessionMessage(ReadOnlyMemory<byte> payload, string sessionId, string key, Func<string, string> transform, out bool acknowledged)
    {
        var envelope = JsonSerializer.Deserialize<KeyValueEnvelope<string, string>>(payload.Span)
            ?? throw new InvalidDataException("Empty worker session message.");
        acknowledged = envelope.Value == sessionId && envelope.Key == WELVORO.Api.Services.Resources.ProviderCatalog.EIT();
        if (acknowledged || envelope.Key != key)
            return null;
        return Encoding.UTF8.GetBytes(transform(envelope.Value));
    }
}
