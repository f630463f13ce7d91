/*
 * Turns each operation of a REST API catalogue into an MCP tool with a short name, a JSON Schema
 * for its arguments and hint annotations, and maps tool and schema names back to operations.
 * GetTools and BuildToolNames each cache their result for one catalogue instance under a shared
 * lock and rebuild it when the catalogue service hands back a different object. GetToolName
 * derives names from the route path, abbreviating and shortening long ones, and BuildRoutePath
 * turns the "path" arguments of a call into an escaped request path. SocketConnector and
 * CertificateValidator connect to an IP endpoint carried in the request options and accept a
 * server certificate only when it matches a pinned SHA-256 hash inside a validity window.
 */
using WELVORO.Api.Services.RestApiCatalogue;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing.Patterns;
using ModelContextProtocol.Protocol;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace WELVORO.Api.Mcp;

public sealed partial class RestMcpToolAdapter
{
    public const string HttpClientName = "WELVORO.Mcp.Rest";

    /// <summary>
    /// Request option key for the IP endpoint a request must connect to; SocketConnector reads it
    /// and fails the connection when it is absent.
    /// </summary>
    private static readonly HttpRequestOptionsKey<IPEndPoint> TargetEndpointOption = new("__WELVORO_MCP_TARGET_ENDPOINT");
    /// <summary>
    /// Case-insensitive, so "Host" and "host" count as the same header name.
    /// </summary>
    private static readonly HashSet<string> NonDiagnosticHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "connection", "content-length", "content-type", "date", "host",
        "proxy-authenticate", "proxy-authorization", "server",
        "trailer", "transfer-encoding", "upgrade"
    };
    /// <summary>
    /// Maps lowercase literal path segments to short codes for compacting long tool names. Every
    /// entry holds one segment, and Abbreviate takes the first entry in array order that matches,
    /// so singular, plural and hyphenated spellings collapse to one code.
    /// </summary>
    private static readonly (string[] Segments, string Abbreviation)[] Abbreviations =
    {
        (new[] { "platforms" }, "p"), (new[] { "platform" }, "p"),
        (new[] { "manageline" }, "ml"), (new[] { "managed-lines" }, "ml"), (new[] { "managedlines" }, "ml"),
        (new[] { "copytrade-groups" }, "ctg"), (new[] { "copytradegroups" }, "ctg"), (new[] { "copytradegroup" }, "ctg"),
        (new[] { "copytrade-masters" }, "ctm"), (new[] { "copytrademasters" }, "ctm"), (new[] { "copytrademaster" }, "ctm"),
        (new[] { "collaboration-groups" }, "cobg"), (new[] { "collaborationgroups" }, "cobg"), (new[] { "collaborationgroup" }, "cobg"),
        (new[] { "collaboration-leaderaccount" }, "cobM"), (new[] { "collaborationleaderaccount" }, "cobM"), (new[] { "collaborationleader" }, "cobM"), (new[] { "collaborationmaster" }, "cobM"),
        (new[] { "copytrade-provider-groups" }, "ctpg"), (new[] { "copytradeprovidergroups" }, "ctpg"),
        (new[] { "trade-conditions" }, "tc"), (new[] { "tradeconditions" }, "tc"),
        (new[] { "trade-events" }, "te"), (new[] { "tradeevents" }, "te"),
        (new[] { "alert-configurations" }, "cfg"), (new[] { "alertconfigurations" }, "cfg"), (new[] { "configurations" }, "cfg"),
        (new[] { "alerts" }, "a"), (new[] { "alert" }, "a"),
        (new[] { "journal-entries" }, "je"), (new[] { "journalentries" }, "je"), (new[] { "journalentry" }, "je"),
        (new[] { "trade-commands" }, "tdc"), (new[] { "tradecommands" }, "tdc"), (new[] { "tradecommand" }, "tdc"),
        (new[] { "trade-decisions" }, "tds"), (new[] { "tradedecisions" }, "tds"), (new[] { "tradedecision" }, "tds"),
        (new[] { "generation-jobs" }, "gtj"), (new[] { "generationjobs" }, "gtj"), (new[] { "generationjob" }, "gtj"),
        (new[] { "test-jobs" }, "tj"), (new[] { "testjobs" }, "tj"), (new[] { "test-probs" }, "tj"), (new[] { "testprobs" }, "tj"), (new[] { "backtests" }, "tj"), (new[] { "backtest" }, "tj"),
        (new[] { "plugin-runs" }, "pr"), (new[] { "pluginruns" }, "pr"), (new[] { "plugin-run" }, "pr"), (new[] { "pluginrun" }, "pr"),
        (new[] { "data-imports" }, "di"), (new[] { "dataimports" }, "di"), (new[] { "dataimport" }, "di"),
        (new[] { "plugin-packages" }, "pp"), (new[] { "pluginpackages" }, "pp"), (new[] { "plugin-package" }, "pp"), (new[] { "pluginpackage" }, "pp"),
        (new[] { "execution-jobs" }, "ej"), (new[] { "executionjobs" }, "ej"), (new[] { "execution-job" }, "ej"), (new[] { "executionjob" }, "ej"),
        (new[] { "plugins" }, "lp"), (new[] { "plugin" }, "lp"),
        (new[] { "accounts-credentials" }, "ac"), (new[] { "accountscredentials" }, "ac"),
        (new[] { "accounts" }, "acct"), (new[] { "account" }, "acct"),
        (new[] { "assets" }, "as"), (new[] { "asset" }, "as")
    };
    private readonly RestApiCatalogueService _catalogue;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// One lock guards both cache pairs below; each cached result belongs to the catalogue instance
    /// it was built from.
    /// </summary>
    private readonly object _syncRoot = new();
    private RestApiCatalogueDocument? _cachedCatalogue;
    private IReadOnlyList<Tool>? _cachedTools;
    private RestApiCatalogueDocument? _toolNamesCatalogue;
    private ToolIndex? _toolNames;

    /// <summary>
    /// Example: POST "/api/copytrade-groups/{groupId}/members/{memberId}/permissions" gives the
    /// 58-character full name "post_copytrade-groups_groupId_members_memberId_permissions", so
    /// parameters are dropped and "copytrade-groups" becomes "ctg", yielding
    /// "post_ctg_members_permissions" plus a four-digit hash suffix.
    /// </summary>
    public static string GetToolName(RestApiOperation operation)
    {
        var prefix = operation.Method == HttpMethods.Get ? "get" : operation.Method.ToLowerInvariant();
        var head = prefix + "_";
        var pathTokens = SplitSegments(operation.Path);
        var fullToolName = head + string.Join('_', pathTokens.Select(token => token.Value));
        // Names of at most 45 characters are returned verbatim, parameter names included.
        if (fullToolName.Length <= 45)
        {
            return fullToolName;
        }

        // Four lowercase hex digits of the SHA-256 of method and route pattern; they depend only
        // on those two strings, so the name is the same on every run.
        var fingerprint = "_" + Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(operation.Method + " " + operation.RoutePattern))
        )[..4];
        // Room left for the path part: with "post_" it is 45 - 5 - 5 = 35, so the final name never
        // exceeds 45 characters.
        var maximumBaseLength = 45 - head.Length - fingerprint.Length;
        var tokens = Abbreviate(
            pathTokens
                .Where(token => !token.IsParameter)
                .Select(token => token.Value)
                .ToList());

        // Keep both sides of the path. The fingerprint restores identity for long model IDs.
        while (string.Join('_', tokens).Length > maximumBaseLength && tokens.Count > 2)
        {
            // Drops the middle token on each pass: with five tokens index 2 goes, with four index
            // 1, so the first and last tokens survive down to a pair.
            tokens.RemoveAt((tokens.Count - 1) / 2);
        }

        var compactBaseName = string.Join('_', tokens);
        // Two tokens can still be too long; the joined text is then cut and an underscore left at
        // the cut is trimmed.
        if (compactBaseName.Length > maximumBaseLength)
        {
            compactBaseName = compactBaseName[..maximumBaseLength].TrimEnd('_');
        }

        return head + compactBaseName + fingerprint;
    }

    /// <summary>
    /// Walks the segments left to right, replacing each with the first Abbreviations entry whose
    /// segments equal the run starting there and copying unmatched segments unchanged. Matching is
    /// ordinal, so it relies on SplitSegments having lowercased literals.
    /// </summary>
    private static List<string> Abbreviate(List<string> segments)
    {
        var result = new List<string>();
        var index = 0;
        while (index < segments.Count)
        {
            var match = Abbreviations.FirstOrDefault(entry =>
                segments.Skip(index).Take(entry.Segments.Length).SequenceEqual(entry.Segments));
            // No entry matched: FirstOrDefault returned the default tuple, whose Segments is null.
            if (match.Segments is null)
            {
                result.Add(segments[index]);
                index++;

                continue;
            }

            result.Add(match.Abbreviation);
            index += match.Segments.Length;
        }

        return result;
    }

    /// <summary>
    /// Turns a route path into name tokens: literal text lowercased, "{...}" placeholders kept as
    /// parameter tokens with their inner text as written. A segment is scanned left to right, so
    /// "{id}.json" gives parameter "id" then literal ".json", while "v{id}" begins with literal
    /// text and stays one literal token.
    /// </summary>
    private static List<(string Value, bool IsParameter)> SplitSegments(string path)
    {
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
        // An empty path becomes the single token "api" (the regex skips the slashes of "/api/"),
        // so a GET on the root is named "get_api".
        if (segments.Count == 0)
        {
            segments.Insert(0, "/api/");
        }
        else if (segments[0] == "api")
        {
            // A leading "api" segment is dropped: "/api/assets" yields just "assets".
            segments.RemoveAt(0);
        }

        var pathTokens = new List<(string Value, bool IsParameter)>();

        foreach (var segment in segments)
        {
            foreach (Match match in TokenPattern().Matches(segment))
            {
                if (match.Groups[1].Success)
                {
                    pathTokens.Add((match.Groups[1].Value, true));
                }
                else
                {
                    pathTokens.Add((match.Value.ToLowerInvariant(), false));
                }
            }
        }

        return pathTokens;
    }

    /// <summary>
    /// Builds, or reuses for the same catalogue instance, the lookup from tool names and schema
    /// operation names back to operations. TryAdd keeps the first operation when two produce the
    /// same name, so a later duplicate can't be reached through the index. Each operation is
    /// entered under two schema names, one per separator argument.
    /// </summary>
    private ToolIndex BuildToolNames()
    {
        // Fetched outside the lock; the reference check below decides whether the cached index
        // still belongs to this instance.
        var catalogue = _catalogue.GetCatalogue();
        lock (_syncRoot)
        {
            if (!ReferenceEquals(catalogue, _toolNamesCatalogue) || _toolNames is null)
            {
                var toolNames = new Dictionary<string, RestApiOperation>(StringComparer.Ordinal);
                var operationNames = new Dictionary<string, RestApiOperation>(StringComparer.Ordinal);
                foreach (var operation in catalogue.Operations)
                {
                    toolNames.TryAdd(GetToolName(operation), operation);
                    operationNames.TryAdd(ToSchemaOperationName(operation, ""), operation);
                    operationNames.TryAdd(ToSchemaOperationName(operation, "_"), operation);
                }

                _toolNamesCatalogue = catalogue;
                _toolNames = new(toolNames, operationNames);
            }

            return _toolNames;
        }
    }

    /// <summary>
    /// Returns one Tool per catalogue operation, cached until the catalogue instance changes, with
    /// the same array given to every caller in between. Names come from GetToolName, so they are
    /// the keys BuildToolNames indexes.
    /// </summary>
    public IReadOnlyList<Tool> GetTools()
    {
        var catalogue = _catalogue.GetCatalogue();
        lock (_syncRoot)
        {
            if (!ReferenceEquals(catalogue, _cachedCatalogue) || _cachedTools is null)
            {
                // The title falls back to "METHOD path" when the operation has no name, and the
                // description carries the three metadata statuses.
                var tools = catalogue.Operations.Select(operation => new Tool
                {
                    Name = GetToolName(operation),
                    Title = operation.Name ?? $"{operation.Method} {operation.Path}",
                    Description = $"{operation.Method} {operation.RoutePattern}\n\n{operation.Summary} {operation.Description} " +
                        $"\n\nMetadata status: parameters={operation.ParameterMetadataStatus}, request={operation.RequestMetadataStatus}, response={operation.ResponseMetadataStatus}",
                    InputSchema = BuildInputSchema(catalogue, operation),
                    Annotations = BuildAnnotations(operation)
                }).ToArray();
                _cachedCatalogue = catalogue;
                _cachedTools = tools;
            }
            return _cachedTools;
        }
    }

    /// <summary>
    /// Builds the request path from the route pattern and the optional "path" object in the
    /// arguments. Literals and separators are copied; each parameter takes its argument, else its
    /// route default. A missing required value throws, a missing optional one is left out with the
    /// separator just before it. Example: pattern "api/files/{*rest}" with rest "a/b c" gives
    /// "/api/files/a/b%20c".
    /// </summary>
    internal static string BuildRoutePath(RestApiOperation operation, IReadOnlyDictionary<string, JsonElement> arguments)
    {
        // When "path" is absent the JsonElement stays default with ValueKind Undefined, so every
        // parameter falls back to its default.
        arguments.TryGetValue("path", out var pathArguments);
        var segments = new List<string>();
        foreach (var pathSegment in RoutePatternFactory.Parse(operation.RoutePattern).PathSegments)
        {
            var builder = new StringBuilder();
            foreach (var part in pathSegment.Parts)
            {
                if (part is RoutePatternLiteralPart literal)
                {
                    builder.Append(literal.Content);
                    continue;
                }

                if (part is RoutePatternSeparatorPart separator)
                {
                    builder.Append(separator.Content);
                    continue;
                }

                if (part is not RoutePatternParameterPart parameter)
                {
                    continue;
                }

                string? value;
                // An explicit JSON null counts as absent and also falls through to the default.
                if (pathArguments.ValueKind == JsonValueKind.Object &&
                    pathArguments.TryGetProperty(parameter.Name, out var argument) &&
                    argument.ValueKind != JsonValueKind.Null)
                {
                    value = ToRouteValue(argument);
                }
                else
                {
                    value = parameter.Default?.ToString();
                }

                if (value is null)
                {
                    if (!parameter.IsOptional)
                    {
                        throw new ArgumentException("Missing required route parameter: " + parameter.Name);
                    }

                    if (builder.Length > 0)
                    {
                        // Only a separator directly before this parameter is removed:
                        // "{name}.{ext?}" without ext yields "name", not "name.".
                        var previousSeparator = pathSegment.Parts
                            .TakeWhile(candidate => !ReferenceEquals(candidate, part))
                            .LastOrDefault() as RoutePatternSeparatorPart;
                        if (previousSeparator is not null)
                        {
                            builder.Length -= previousSeparator.Content.Length;
                        }
                    }

                    continue;
                }

                // A catch-all value is split on "/" so each piece is escaped alone and the slashes
                // stay; any other value is escaped whole, so a "/" inside it becomes %2F.
                var values = parameter.IsCatchAll ? value.Split('/') : new[] { value };
                // URI normalisation removes or resolves "." and ".." segments, which would change
                // which path the request reaches, so such values are refused.
                if (values.Any(item => item is "." or ".."))
                {
                    throw new ArgumentException("Route parameter values cannot contain '.' or '..' segments.");
                }

                builder.Append(string.Join("/", values.Select(Uri.EscapeDataString)));
            }

            // A segment that produced no text, such as one holding only an omitted optional
            // parameter, is skipped so the path gets no empty "//" section.
            if (builder.Length > 0)
            {
                segments.Add(builder.ToString());
            }
        }

        return "/" + string.Join("/", segments);
    }

    /// <summary>
    /// Produces the tool's JSON Schema: one object each for path, query and headers, the body
    /// alternatives, and every referenced catalogue schema gathered under the root's $defs. A
    /// location group is required only when it holds a required parameter. The root rejects unknown
    /// keys while each location object allows extra ones.
    /// </summary>
    private static JsonElement BuildInputSchema(RestApiCatalogueDocument catalogue, RestApiOperation operation)
    {
        var state = new SchemaBuildContext { Catalogue = catalogue, Definitions = new JsonObject() };
        var arguments = new JsonObject();
        var required = new JsonArray();
        foreach (var location in new[] { "path", "query", "header" })
        {
            var properties = new JsonObject();
            var locationRequired = new JsonArray();
            // Locations are matched by the enum's text, ignoring case, against "path", "query" and
            // "header".
            foreach (var parameter in operation.Parameters.Where(candidate =>
                string.Equals(candidate.Location.ToString(), location, StringComparison.OrdinalIgnoreCase)))
            {
                properties[parameter.Name] = Ref(parameter.SchemaId, ref state);
                if (parameter.Required)
                {
                    locationRequired.Add(parameter.Name);
                }
            }

            // The header group is exposed as "headers"; the other two keep their location name.
            var name = location == "header" ? "headers" : location;
            arguments[name] = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = properties,
                ["additionalProperties"] = true
            };
            if (locationRequired.Count > 0)
            {
                arguments[name]!["required"] = locationRequired;
                required.Add(name);
            }
        }

        // Without a request body schema Ref returns {}, which accepts any body value.
        arguments["body"] = Ref(operation.RequestBody?.SchemaId, ref state);
        arguments["rawBody"] = new JsonObject
        {
            ["type"] = "string",
            ["description"] = "Raw request body text, sent instead of body."
        };
        arguments["base64"] = new JsonObject
        {
            ["type"] = "string",
            ["description"] = "Base64 request body, sent instead of body."
        };
        arguments["contentType"] = new JsonObject
        {
            ["type"] = "string",
            ["description"] = "Content type of rawBody or base64."
        };
        arguments["multipart"] = new JsonObject
        {
            ["type"] = "array",
            ["items"] = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["name"] = new JsonObject { ["type"] = "string" },
                    ["value"] = new JsonObject { ["type"] = "string" },
                    ["fileName"] = new JsonObject { ["type"] = "string" },
                    ["base64"] = new JsonObject { ["type"] = "string" },
                    ["contentType"] = new JsonObject { ["type"] = "string" }
                },
                ["required"] = new JsonArray("name")
            }
        };
        // GET tools require a "reason" string besides any required location groups.
        if (operation.Method == HttpMethods.Get)
        {
            arguments["reason"] = new JsonObject { ["type"] = "string" };
            required.Add("reason");
        }

        var root = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = arguments,
            ["additionalProperties"] = false,
            ["$defs"] = state.Definitions
        };
        if (required.Count > 0)
        {
            root["required"] = required;
        }

        // "x-one-of-required" lists the four ways to supply a required body; it is a custom
        // keyword, so standard JSON Schema validation ignores it.
        if (operation.RequestBody?.Required ?? false)
        {
            root["x-one-of-required"] = new JsonArray(
                new[] { "body", "rawBody", "base64", "multipart" }.Select(item => (JsonNode?)item).ToArray());
        }

        return JsonSerializer.SerializeToElement(root);
    }

    /// <summary>
    /// The two lookups returned by BuildToolNames: tool name to operation, and schema operation
    /// name to operation.
    /// </summary>
    private sealed class ToolIndex(IReadOnlyDictionary<string, RestApiOperation> toolNames,
        IReadOnlyDictionary<string, RestApiOperation> operationNames)
    {
        public IReadOnlyDictionary<string, RestApiOperation> ToolNames { get; } = toolNames;
        public IReadOnlyDictionary<string, RestApiOperation> OperationNames { get; } = operationNames;
    }

    /// <summary>
    /// Schema state for one tool, passed by ref through Ref and Scan; Definitions collects every
    /// schema copied into $defs.
    /// </summary>
    private struct SchemaBuildContext
    {
        public RestApiCatalogueDocument Catalogue;
        public JsonObject Definitions;
    }

    private struct SchemaRefContext
    {
        public string? Id;
    }

    /// <summary>
    /// Returns a "$ref" to "#/$defs/{id}" and copies the catalogue schema into Definitions the
    /// first time an id is met for this tool. A null or unknown id gives {} instead of a reference.
    /// </summary>
    private static JsonNode Ref(string? id, ref SchemaBuildContext state)
    {
        var reference = new SchemaRefContext { Id = id };
        if (reference.Id is null || !state.Catalogue.Schemas.TryGetValue(reference.Id, out var stored))
        {
            return new JsonObject();
        }

        if (!state.Definitions.ContainsKey(reference.Id))
        {
            // The placeholder is stored before scanning, so the id already counts as defined if it
            // is met again during the scan, and it stays as an empty schema when the stored entry
            // has no Schema.
            state.Definitions[reference.Id] = new JsonObject();
            if (stored.Schema is not null)
            {
                // A JsonNode can have only one parent, so $defs gets its own copy rather than the
                // catalogue's stored node.
                var schema = stored.Schema.DeepClone();
                state.Definitions[reference.Id] = schema;
                Scan(schema, ref state, ref reference);
            }
        }

        return new JsonObject { ["$ref"] = "#/$defs/" + reference.Id };
    }

    /// <summary>
    /// GET, HEAD and OPTIONS are read-only; those plus PUT and DELETE are idempotent; every other
    /// method, POST and PATCH included, is marked destructive.
    /// </summary>
    private static ToolAnnotations BuildAnnotations(RestApiOperation operation)
    {
        string verb = operation.Method;
        bool readOnly = verb == HttpMethods.Get || verb == HttpMethods.Head || verb == HttpMethods.Options;
        bool idempotent = readOnly || verb == HttpMethods.Put || verb == HttpMethods.Delete;
        var annotations = new ToolAnnotations
        {
            ReadOnlyHint = readOnly,
            IdempotentHint = idempotent,
            DestructiveHint = !readOnly,
            OpenWorldHint = true
        };

        return annotations;
    }

    /// <summary>
    /// Matches the SocketsHttpHandler connect callback: it dials the IP endpoint stored in the
    /// request's options rather than resolving the request host.
    /// </summary>
    private static class SocketConnector
    {
        public static async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext context, CancellationToken cancellationToken)
        {
            // Without the stored endpoint the connection fails instead of falling back to name
            // resolution.
            if (!context.InitialRequestMessage.Options.TryGetValue(TargetEndpointOption, out var requestTargetEndpoint))
            {
                throw new HttpRequestException("Pinned target endpoint is missing.");
            }

            var socket = new Socket(requestTargetEndpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                await socket.ConnectAsync(requestTargetEndpoint, cancellationToken);
                // The stream owns the socket, so disposing it closes the socket; on failure the
                // catch disposes the socket, since no stream took it.
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// A certificate is accepted only if it is present, now lies in [NotBefore, NotAfter), the only
    /// policy error is a chain error, and its SHA-256 hash equals PinnedHash.
    /// </summary>
    private sealed class CertificateValidator
    {
        public DateTime NotBefore;
        public DateTime NotAfter;
        public byte[] PinnedHash = [];

        internal bool ValidateCertificate(object sender, X509Certificate? presented, X509Chain? chain, SslPolicyErrors errors)
        {
            var now = DateTime.UtcNow;
            if (presented is null)
            {
                return false;
            }

            if (now < NotBefore || now >= NotAfter)
            {
                return false;
            }

            // A name mismatch or missing certificate rejects at once; only chain errors may pass
            // on to the pin check.
            if ((errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != 0)
            {
                return false;
            }

            // Fixed-time comparison, so the time taken doesn't reveal how many leading bytes
            // matched.
            if (!CryptographicOperations.FixedTimeEquals(PinnedHash, presented.GetCertHash(HashAlgorithmName.SHA256)))
            {
                return false;
            }

            if (errors == SslPolicyErrors.None)
            {
                return true;
            }

            // With chain errors reported, acceptance needs a chain whose every status entry is
            // NoError.
            if (chain is null)
            {
                return false;
            }

            return chain.ChainStatus.All(status =>
                status.Status == X509ChainStatusFlags.NoError);
        }
    }

    /// <summary>
    /// Matches either a "{...}" placeholder, capturing its inner text in group 1, or a run of
    /// non-slash characters; at each position the placeholder is tried first.
    /// </summary>
    [GeneratedRegex(@"\{([^/{}]+)\}|[^/]+", RegexOptions.Compiled)]
    private static partial Regex TokenPattern();
}
