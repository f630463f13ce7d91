/*
 * Turns an MCP tool call into an HTTP request to this same server and returns the HTTP reply as
 * the tool result. CallToolAsync finds the operation through the index from BuildToolNames, builds
 * the path with BuildRoutePath, the query and headers from the arguments and the body with
 * BuildContent, then sends through the factory's named client. The URL uses the scheme and Host of
 * the incoming MCP request, and the TargetEndpointOption holds the local address and port of that
 * connection, so a call needs a current HttpContext. ToRouteValue turns argument values into the
 * text used in queries and headers, while ToSchemaOperationName and Scan shape names and $ref
 * values for tool schemas.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using ModelContextProtocol.Protocol;
using WELVORO.Api.Services.RestApiCatalogue;

namespace WELVORO.Api.Mcp;

public sealed partial class RestMcpToolAdapter
{
    public RestMcpToolAdapter(RestApiCatalogueService catalogue, IHttpContextAccessor httpContextAccessor, IHttpClientFactory httpClientFactory)
    {
        _catalogue = catalogue;
        _httpContextAccessor = httpContextAccessor;
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>The handler of the <see cref="HttpClientName"/> client: it connects only to the endpoint pinned on each request.</summary>
    public static SocketsHttpHandler CreateHttpHandler() =>
        new() { ConnectCallback = SocketConnector.ConnectAsync, AllowAutoRedirect = false, UseCookies = false };

    /// <summary>
    /// Calls the REST operation behind a tool on this server, on the address and port the MCP
    /// request came in on, with the caller's Authorization header.
    /// </summary>
    public async ValueTask<CallToolResult> CallToolAsync(CallToolRequestParams request, CancellationToken cancellationToken)
    {
        // Tool names are tried before operation names, so a name found in both maps resolves to
        // the tool-name entry.
        var index = BuildToolNames();
        if (!index.ToolNames.TryGetValue(request.Name, out var operation) &&
            !index.OperationNames.TryGetValue(request.Name, out operation))
            return ErrorResult("Unknown tool: " + request.Name);

        // A fresh dictionary, so later work on it leaves request.Arguments untouched; null
        // arguments become an empty map.
        var arguments = new Dictionary<string, JsonElement>(request.Arguments ?? new Dictionary<string, JsonElement>());
        string path;
        try
        {
            // Only an ArgumentException from building the path becomes an error result for the
            // caller; any other exception propagates out of the call.
            path = BuildRoutePath(operation, arguments);
        }
        catch (ArgumentException ex)
        {
            return ErrorResult(ex.Message);
        }

        // Without a current HttpContext there is no scheme, host or connection to aim at, so the
        // call throws instead of returning an error result.
        var context = _httpContextAccessor.HttpContext ?? throw new InvalidOperationException("REST tools run only within an MCP HTTP request.");
        // Each property of the "query" object becomes name=value, and an array repeats the name
        // once per element: {"symbol":"EURUSD","tf":["M1","H1"]} gives symbol=EURUSD&tf=M1&tf=H1.
        // A null value gives "name=", and a "query" argument that is not an object is ignored.
        var query = arguments.TryGetValue("query", out var queryArguments) && queryArguments.ValueKind == JsonValueKind.Object
            ? string.Join('&', queryArguments.EnumerateObject().SelectMany(property =>
                (property.Value.ValueKind == JsonValueKind.Array ? property.Value.EnumerateArray().ToArray() : [property.Value])
                    .Select(value => Uri.EscapeDataString(property.Name) + "=" + Uri.EscapeDataString(ToRouteValue(value) ?? string.Empty))))
            : string.Empty;
        // Host is the incoming request's Host value, and "?" is added only when the query is
        // non-empty.
        using var message = new HttpRequestMessage(new HttpMethod(operation.Method),
            new Uri($"{context.Request.Scheme}://{context.Request.Host}{path}{(query.Length > 0 ? "?" + query : string.Empty)}"));
        // The local address and port the MCP request arrived on are stored with the message; when
        // the local address is unknown, loopback is used with the same port.
        message.Options.Set(TargetEndpointOption, new IPEndPoint(context.Connection.LocalIpAddress ?? IPAddress.Loopback, context.Connection.LocalPort));
        // The caller's Authorization value is copied only when non-empty, without validation, so
        // any scheme is forwarded as written.
        if (context.Request.Headers.Authorization.ToString() is { Length: > 0 } authorization)
            message.Headers.TryAddWithoutValidation("Authorization", authorization);
        // Headers from the "headers" object are added after Authorization, each value turned into
        // text by ToRouteValue; a "headers" argument that is not an object is ignored.
        if (arguments.TryGetValue("headers", out var headers) && headers.ValueKind == JsonValueKind.Object)
            foreach (var header in headers.EnumerateObject())
                message.Headers.TryAddWithoutValidation(header.Name, ToRouteValue(header.Value));
        // BuildContent returns null when the arguments carry no body form, and the request is then
        // sent without content.
        message.Content = BuildContent(arguments);

        using var response = await _httpClientFactory.CreateClient(HttpClientName).SendAsync(message, cancellationToken).ConfigureAwait(false);
        // The body is read as text for every status, so error replies reach the caller too.
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // Response and content headers, minus those in NonDiagnosticHeaders, become one "Name: v1,
        // v2" line each.
        var diagnostics = response.Headers.Concat(response.Content.Headers)
            .Where(header => !NonDiagnosticHeaders.Contains(header.Key))
            .Select(header => $"{header.Key}: {string.Join(", ", header.Value)}\n");
        // Any status outside 2xx marks the result as an error; the text is laid out as "HTTP 404",
        // the header lines, a blank line, then the body.
        return new CallToolResult
        {
            IsError = !response.IsSuccessStatusCode,
            Content = [new TextContentBlock { Text = $"HTTP {(int)response.StatusCode}\n{string.Concat(diagnostics)}\n{text}" }]
        };
    }

    /// <summary>
    /// Only the first body form present is used, in this order: body (sent as JSON), rawBody,
    /// base64, multipart; with none of them the result is null. For {"body":null,"rawBody":"x"} the
    /// null body is skipped and "x" goes out as text/plain.
    /// </summary>
    private static HttpContent? BuildContent(IReadOnlyDictionary<string, JsonElement> arguments)
    {
        // JsonElement.GetString throws when the element is neither a string nor null, so a
        // non-string contentType fails the whole call.
        var contentType = arguments.TryGetValue("contentType", out var type) ? type.GetString() : null;
        // The JSON body is sent as its raw text and always as application/json; contentType does
        // not apply to it.
        if (arguments.TryGetValue("body", out var body) && body.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
            return new StringContent(body.GetRawText(), Encoding.UTF8, "application/json");
        // A null rawBody is sent as empty text; contentType, when given, replaces text/plain.
        if (arguments.TryGetValue("rawBody", out var raw))
            return new StringContent(raw.GetString() ?? string.Empty, Encoding.UTF8, contentType ?? "text/plain");
        if (arguments.TryGetValue("base64", out var base64))
        {
            // Convert.FromBase64String throws FormatException on text that is not valid base64;
            // that exception is not an ArgumentException, so it leaves CallToolAsync uncaught.
            var content = new ByteArrayContent(Convert.FromBase64String(base64.GetString() ?? string.Empty));
            // MediaTypeHeaderValue.Parse throws FormatException when contentType is not a valid
            // media type.
            content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType ?? "application/octet-stream");
            return content;
        }

        // Multipart is used only when "multipart" is a JSON array; anything else means no content.
        if (!arguments.TryGetValue("multipart", out var parts) || parts.ValueKind != JsonValueKind.Array)
            return null;
        var multipart = new MultipartFormDataContent();
        foreach (var part in parts.EnumerateArray())
        {
            // Every part needs a "name" property; GetProperty throws KeyNotFoundException when it
            // is missing.
            var name = part.GetProperty("name").GetString()!;
            // A part with "base64" is sent as bytes and any "value" is then ignored; otherwise its
            // "value" is sent as text, or empty text when there is none.
            HttpContent item = part.TryGetProperty("base64", out var data)
                ? new ByteArrayContent(Convert.FromBase64String(data.GetString() ?? string.Empty))
                : new StringContent(part.TryGetProperty("value", out var value) ? value.GetString() ?? string.Empty : string.Empty);
            // A part's own contentType replaces the default media type of its content.
            if (part.TryGetProperty("contentType", out var partType))
                item.Headers.ContentType = MediaTypeHeaderValue.Parse(partType.GetString()!);
            // A part with "fileName" is added as a file field; without it, as a plain form field.
            if (part.TryGetProperty("fileName", out var fileName))
                multipart.Add(item, name, fileName.GetString()!);
            else
                multipart.Add(item, name);
        }

        return multipart;
    }

    private static CallToolResult ErrorResult(string message) =>
        new() { IsError = true, Content = [new TextContentBlock { Text = message }] };

    /// <summary>The operation's name as a schema-safe identifier, its words joined by the separator.</summary>
    private static string ToSchemaOperationName(RestApiOperation operation, string separator)
    {
        // Splits the name on runs of non-alphanumeric characters and drops empty pieces; with no
        // Name it uses method and path. Name null, Method "GET", Path "/api/backtests/{id}" with
        // separator "_" gives "GET_api_backtests_id". An empty Name is not null, so it yields an
        // empty string.
        var words = Regex.Split(operation.Name ?? operation.Method + " " + operation.Path, "[^A-Za-z0-9]+")
            .Where(word => word.Length > 0);
        return string.Join(separator, words);
    }

    /// <summary>Points the schema's local references at its place under <c>$defs</c>.</summary>
    private static void Scan(JsonNode node, ref SchemaBuildContext state, ref SchemaRefContext reference)
    {
        // Only objects and arrays are walked; plain values are left as they are.
        if (node is JsonObject obj)
        {
            // Only local references starting with '#' change: "#/definitions/Foo" with Id "X"
            // becomes "#/$defs/X/definitions/Foo". A reference to another document is left
            // unchanged.
            if (obj["$ref"] is JsonValue value && value.TryGetValue<string>(out var target) && target.StartsWith('#'))
                obj["$ref"] = "#/$defs/" + reference.Id + target[1..];
            // Child values are copied into an array before recursion, and null children are
            // skipped.
            foreach (var child in obj.Select(pair => pair.Value).Where(child => child is not null).ToArray())
                Scan(child!, ref state, ref reference);
        }
        else if (node is JsonArray array)
        {
            foreach (var child in array.Where(child => child is not null).ToArray())
                Scan(child!, ref state, ref reference);
        }
    }

    /// <summary>
    /// Strings pass through unquoted, booleans become "true"/"false", null and undefined give null,
    /// and numbers, objects and arrays keep their raw JSON text, so 1.50 stays "1.50" and {"a":1}
    /// stays {"a":1}.
    /// </summary>
    private static string? ToRouteValue(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        _ => value.GetRawText()
    };
}
