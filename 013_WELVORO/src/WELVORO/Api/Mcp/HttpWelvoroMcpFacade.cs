/*
 * Helpers for an HTTP facade that build query parameters and turn failed HTTP responses into
 * exceptions. EnsureSuccessAsync reads the error body and uses TryUnwrapMcpPayload to pull a
 * message out of a JSON envelope. It then throws KeyNotFoundException for 404 and
 * InvalidOperationException for any other failure.
 */
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.Json;
using WELVORO.Api.Models;

namespace WELVORO.Api.Mcp;

/// <summary>HTTP implementation of <see cref="IWelvoroMcpFacade"/> for remote WELVORO REST.</summary>
public sealed partial class HttpWelvoroMcpFacade : IWelvoroMcpFacade
{
    private const string McpMethodTools = "tools/call";

    private const string McpMethodHeaderName = "x-welvoro-mcp-method";

    private const string McpToolNameHeaderName = "x-welvoro-mcp-tool-name";

    private readonly HttpClient _http;

    /// <summary>
    /// Returns null only for blank input. Otherwise it returns the first string-valued property
    /// among data, Data, message and Message, checked in that order with case-sensitive lookup. If
    /// none matches, the root is not an object, or parsing fails, it returns the raw text; for
    /// example, {"message":"x"} gives "x".
    /// </summary>
    private static string? TryUnwrapMcpPayload(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return raw;
            if (root.TryGetProperty("data", out var dataEl) && dataEl.ValueKind == JsonValueKind.String)
                return dataEl.GetString();
            if (root.TryGetProperty("Data", out var dataCap) && dataCap.ValueKind == JsonValueKind.String)
                return dataCap.GetString();
            if (root.TryGetProperty("message", out var messageEl) && messageEl.ValueKind == JsonValueKind.String)
                return messageEl.GetString();
            if (root.TryGetProperty("Message", out var messageCap) && messageCap.ValueKind == JsonValueKind.String)
                return messageCap.GetString();
        }
        catch
        {
            // Bodies that are not JSON, such as plain text, are passed through unchanged.
            return raw;
        }

        return raw;
    }

    private static string Format((string Name, object? Value) parameter)
    {
        // Booleans become lowercase "true" or "false", and a DateTime uses the round-trip "O"
        // format.
        var value = parameter.Value switch
        {
            bool flag => flag ? "true" : "false",
            DateTime time => time.ToString("O"),
            _ => parameter.Value?.ToString()
        };
        // A null value becomes an empty value, so ("x", null) yields "x=".
        return Uri.EscapeDataString(parameter.Name) + "=" + Uri.EscapeDataString(value ?? string.Empty);
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
            return;
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        // The status fallback is used only when the body is blank, for example "MCP request failed
        // with HTTP status 500."
        var message = TryUnwrapMcpPayload(body) ??
                      $"MCP request failed with HTTP status {(int)response.StatusCode}.";
        if (response.StatusCode == HttpStatusCode.NotFound)
            throw new KeyNotFoundException(message);
        throw new InvalidOperationException(message);
    }
}
