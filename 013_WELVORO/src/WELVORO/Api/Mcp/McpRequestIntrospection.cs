using System;
using System.Text.Json;

namespace WELVORO.Api.Mcp;

public static partial class McpRequestIntrospection
{
    /// <summary>
    /// Parses a JSON-RPC request payload; returns default when it is empty or not valid JSON.
    /// </summary>
    public static McpObservedPayload ParsePayload(string? payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
            return default;

        // Only JsonException is caught, so other exceptions reach the caller.
        try
        {
            using var document = JsonDocument.Parse(payload);
            // An object is one message and an array is a batch; any other root kind, such as a
            // bare number, yields default.
            return document.RootElement.ValueKind switch
            {
                JsonValueKind.Object => ParseMessage(document.RootElement),
                JsonValueKind.Array => ParseBatch(document.RootElement),
                _ => default
            };
        }
        catch (JsonException)
        {
            return default;
        }
    }
}
