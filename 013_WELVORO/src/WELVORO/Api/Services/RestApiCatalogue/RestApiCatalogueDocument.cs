using System.Text.Json.Nodes;

namespace WELVORO.Api.Services.RestApiCatalogue;

/// <summary>The REST operations the API maps, with the JSON schemas their parameters and bodies refer to by id.</summary>
public sealed record RestApiCatalogueDocument(
    IReadOnlyList<RestApiOperation> Operations,
    IReadOnlyDictionary<string, RestApiSchema> Schemas)
{
    public string FormatVersion { get; init; } = "1";

    /// <summary>"bearer" when some operation asks for a bearer token, else "none".</summary>
    public string SecurityMode { get; init; } = "none";

    public int OperationCount => Operations.Count;

    public IReadOnlyList<string> DiscoveryLinks { get; init; } = [];
}

/// <summary>One mapped route and method. <see cref="RoutePattern"/> keeps route constraints; <see cref="Path"/> does not.</summary>
public sealed record RestApiOperation(
    string Method,
    string Path,
    string RoutePattern,
    string? Name,
    string? Summary,
    string? Description,
    IReadOnlyList<RestApiParameter> Parameters,
    RestApiRequestBody? RequestBody,
    string ParameterMetadataStatus,
    string RequestMetadataStatus,
    string ResponseMetadataStatus)
{
    public string? OperationId => Name;
    public IReadOnlyList<string> Tags { get; init; } = [];
    public IReadOnlyList<RestApiResponse> Responses { get; init; } = [];
    public bool RequiresBearerToken { get; init; }
    public bool ApiExplorerVisible { get; init; } = true;
    public string? ApiVersionLabel { get; init; }
}

/// <summary>A documented response: its status (or a pattern such as "default"), schema, content types and headers.</summary>
public sealed record RestApiResponse(int StatusCode, string? SchemaId, IReadOnlyList<string> ContentTypes)
{
    public string? StatusPattern { get; init; }
    public IReadOnlyList<RestApiResponseHeader>? Headers { get; init; }
}

public sealed record RestApiResponseHeader(string Name, bool Required, string? SchemaId, string? Description);

/// <summary>A route, query, header or form parameter; Location is the binding source's label.</summary>
public sealed record RestApiParameter(string Name, string Location, string? SchemaId, bool Required)
{
    /// <summary>The binding source's label under the name the OpenAPI document reads (<see cref="RestApiParameterSource"/>).</summary>
    public string Source => Location;
    public IReadOnlyList<string> RouteConstraints { get; init; } = [];
    public bool CatchAll { get; init; }
    public bool OptionalRouteSegment { get; init; }
    public string? Description { get; init; }
    public JsonNode? DefaultValue { get; init; }
}

/// <summary>The parameter labels the catalogue gives each binding source.</summary>
public static class RestApiParameterSource
{
    public const string RouteValue = "Path";
    public const string Query = "Query";
    public const string Header = "Header";
    public const string Form = "Form";
    public const string Body = "Body";
}

public sealed record RestApiRequestBody(string? SchemaId, bool Required)
{
    public IReadOnlyList<string> ContentTypes { get; init; } = ["application/json"];
}

/// <summary>A generated schema, or none when the type could not be described (Status says which).</summary>
public sealed record RestApiSchema(string Name, string Status, JsonNode? Schema);
