namespace WELVORO.Api.Models;

/// <summary>One message of the worker's WebSocket session: a name and its value.</summary>
public sealed record KeyValueEnvelope<TKey, TValue>(TKey Key, TValue Value);
