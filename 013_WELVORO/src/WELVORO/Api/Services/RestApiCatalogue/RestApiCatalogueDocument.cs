using System.Text.Json.Nodes;

namespace WELVORO.Api.Services.RestApiCatalogue;

/// <summary>The REST operations the API maps, with the JSON schemas their parameters and bodies refer to by id.</summary>
public sealed record RestApiCatalogueDocument(
    IReadOnlyList<RestApiOperation> Operations,
    IReadOnlyDictionary<string, RestApiSchema> Schemas);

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
    string ResponseMetadataStatus);

/// <summary>A route, query, header or form parameter; Location is the binding source's label.</summary>
public sealed record RestApiParameter(string Name, string Location, string? SchemaId, bool Required);

public sealed record RestApiRequestBody(string? SchemaId, bool Required);

/// <summary>A generated schema, or none when the type could not be described (Status says which).</summary>
public sealed record RestApiSchema(string Name, string Status, JsonNode? Schema);
