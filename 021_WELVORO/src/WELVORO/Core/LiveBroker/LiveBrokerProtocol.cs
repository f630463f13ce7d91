/*
 * Provides the JSON settings and helpers for live-broker WebSocket messages, the wire strings for
 * spot subscription state, and the request, response and event envelope shapes. Every helper gets
 * its metadata from LiveBrokerJsonContext, which the static constructor inserts at the front of
 * the resolver chain before any helper can run. Writing uses Options, while reading uses
 * ReadOptions.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using WELVORO.Core.Serialization;

namespace WELVORO.Core.LiveBroker;

/// <summary>
/// Shared WebSocket envelopes and routing value types. This file deliberately
/// contains no WebSocket manager, service, client, cTrader connector, runtime,
/// FIX adapter, or HTTP code.
/// </summary>
public static class LiveBrokerJson
{
    /// <summary>
    /// These are strict settings: unknown JSON members and duplicate property names make
    /// deserialization fail, and null properties are left out when writing.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        AllowDuplicateProperties = false
    };

    public static readonly JsonSerializerOptions ReadOptions;

    static LiveBrokerJson()
    {
        // Insertion at index 0 gives the generated context first say over any resolvers already in
        // the chain.
        Options.TypeInfoResolverChain.Insert(0, LiveBrokerJsonContext.Default);
        // ReadOptions is derived only after the insert, so it starts from options that already
        // carry the context.
        ReadOptions = Options.WithInitializerDefaults();
    }

    public static string Serialize<T>(T value)
        => JsonSerializer.Serialize(value, Metadata<T>(Options));

    public static T? Deserialize<T>(string json)
        => JsonSerializer.Deserialize(json, Metadata<T>(ReadOptions));

    public static T? Deserialize<T>(JsonNode node)
        => JsonSerializer.Deserialize(node, Metadata<T>(ReadOptions));

    public static JsonNode? SerializeToNode<T>(T value)
        => JsonSerializer.SerializeToNode(value, Metadata<T>(Options));

    /// <summary>
    /// When no JsonTypeInfo&lt;T&gt; comes back for T, this throws NotSupportedException with code
    /// LIVE_BROKER_JSON_METADATA_MISSING, so each type sent or read needs an explicit metadata
    /// contract.
    /// </summary>
    private static JsonTypeInfo<T> Metadata<T>(JsonSerializerOptions options)
        => options.GetTypeInfo(typeof(T)) is JsonTypeInfo<T> metadata
            ? metadata
            : throw new NotSupportedException(
                $"LIVE_BROKER_JSON_METADATA_MISSING: {typeof(T).FullName}; add an explicit metadata contract before use.");
}

/// <summary>Stable cTrader Spot subscription state values.</summary>
public static class LiveBrokerSpotSubscriptionStates
{
    public const string NotTracked = "not_tracked";
    public const string Confirmed = "confirmed";
    public const string Restored = "restored";

    /// <summary>
    /// Any value outside the three named members, such as an integer cast to the enum, throws
    /// instead of producing a string.
    /// </summary>
    public static string ToWire(LiveBrokerSpotSubscriptionState state)
        => state switch
        {
            LiveBrokerSpotSubscriptionState.NotTracked => NotTracked,
            LiveBrokerSpotSubscriptionState.Confirmed => Confirmed,
            LiveBrokerSpotSubscriptionState.Restored => Restored,
            _ => throw new ArgumentOutOfRangeException(nameof(state), state, null)
        };

    /// <summary>
    /// Matching is exact and case-sensitive, so "Confirmed" or null returns false. On failure the
    /// out value is still NotTracked, so callers must check the result, not the state.
    /// </summary>
    public static bool TryParse(string? value, out LiveBrokerSpotSubscriptionState state)
    {
        if (value == NotTracked) { state = LiveBrokerSpotSubscriptionState.NotTracked; return true; }
        if (value == Confirmed) { state = LiveBrokerSpotSubscriptionState.Confirmed; return true; }
        if (value == Restored) { state = LiveBrokerSpotSubscriptionState.Restored; return true; }
        state = LiveBrokerSpotSubscriptionState.NotTracked;
        return false;
    }
}

public sealed class LiveBrokerWsRequest
{
    public required string Type { get; init; }
    public required string RequestId { get; init; }
    public required string Operation { get; init; }
    public string? LeaseId { get; init; }
    public JsonNode? Payload { get; init; }
}

/// <summary>
/// Success and every outcome flag default to false unless the sender sets them.
/// </summary>
public sealed class LiveBrokerWsResponse
{
    public required string Type { get; init; }
    public required string RequestId { get; init; }
    public bool Success { get; init; }
    public string? Error { get; init; }
    public string? ErrorType { get; init; }
    public string? ErrorCode { get; init; }
    public bool IsIndeterminate { get; init; }
    public bool SubmissionRejected { get; init; }
    public bool SubmissionNotSent { get; init; }
    public bool ExitNotSent { get; init; }
    public bool ProtectionCancelled { get; init; }
    public JsonNode? Payload { get; init; }
}

/// <summary>
/// Unlike a request, an event always carries a lease id.
/// </summary>
public sealed class LiveBrokerWsEvent
{
    public required string Type { get; init; }
    public required string EventName { get; init; }
    public required string LeaseId { get; init; }
    public JsonNode? Payload { get; init; }
}
