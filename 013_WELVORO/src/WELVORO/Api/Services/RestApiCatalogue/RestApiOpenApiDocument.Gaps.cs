/*
 * Builds the JSON nodes of an OpenAPI document from catalogue values and holds the member names
 * and fixed values that document is written with. The three Json overloads produce a schema
 * reference, a string array and a content map, and the content map reuses the schema reference.
 * RestApiJsonFields and RestApiCatalogueConventions supply every key and constant, so each one is
 * spelled the same way wherever the document is written.
 */
using System.Text.Json.Nodes;

namespace WELVORO.Api.Services.RestApiCatalogue;

public static partial class RestApiOpenApiDocument
{
    /// <summary>A reference to a catalogue schema, or an empty schema when there is none.</summary>
    private static JsonObject Json(string? schemaId) =>
        schemaId is null
            ? new JsonObject()
            : new JsonObject { [RestApiCatalogueConventions.OpenApiReferenceMember] = RestApiCatalogueConventions.LocalSchemaReferencePrefix + schemaId };

    /// <summary>A string array; a null list gives an empty array.</summary>
    private static JsonArray Json(IEnumerable<string?>? values) =>
        new((values ?? []).Select(value => (JsonNode?)value).ToArray());

    /// <summary>A content map: each content type with the same schema.</summary>
    private static JsonObject Json(IReadOnlyList<string> contentTypes, string? schemaId)
    {
        // Example: ["application/json"] with the schema id "Foo" gives {"application/json":
        // {"schema": {"$ref": "#/components/schemas/Foo"}}}. A null id gives an empty schema
        // object, which places no constraint, and an empty list gives an empty map.
        var content = new JsonObject();
        foreach (var contentType in contentTypes)
            content[contentType] = new JsonObject { [RestApiJsonFields.SchemaId] = Json(schemaId) };
        return content;
    }
}

/// <summary>The member names of the OpenAPI 3.1 document and of its x-welvoro extensions.</summary>
public static class RestApiJsonFields
{
    public const string OpenApi = "openapi";
    public const string JsonSchemaDialect = "jsonSchemaDialect";
    public const string Info = "info";
    public const string Title = "title";
    public const string Version = "version";
    public const string Description = "description";
    public const string Summary = "summary";
    public const string Paths = "paths";
    public const string Components = "components";
    public const string Schemas = "schemas";
    public const string SecuritySchemes = "securitySchemes";
    public const string Security = "security";
    public const string Type = "type";
    public const string Scheme = "scheme";
    public const string Properties = "properties";
    public const string OperationId = "operationId";
    public const string Tags = "tags";
    public const string Parameters = "parameters";
    public const string Name = "name";
    /// <summary>
    /// OpenAPI names a parameter's location "in"; its values are path, query, header or cookie.
    /// </summary>
    public const string Source = "in";
    public const string Required = "required";
    /// <summary>
    /// The key of the schema object under a parameter or under a content type.
    /// </summary>
    public const string SchemaId = "schema";
    public const string DefaultValue = "default";
    public const string RequestBody = "requestBody";
    public const string Content = "content";
    public const string Responses = "responses";
    public const string Headers = "headers";
    /// <summary>
    /// OpenAPI's response key that covers every status not listed on its own.
    /// </summary>
    public const string DefaultResponseStatus = "default";
    /// <summary>
    /// Names that start with "x-" are OpenAPI specification extensions, which tools that don't know
    /// them ignore.
    /// </summary>
    public const string Status = "x-welvoro-schema-status";
    public const string RouteConstraints = "x-welvoro-route-constraints";
    public const string CatchAll = "x-welvoro-catch-all";
    public const string OptionalRouteSegment = "x-welvoro-optional-route-segment";
    public const string RoutePattern = "x-welvoro-route-pattern";
    public const string ApiExplorerVisible = "x-welvoro-api-explorer-visible";
    public const string ParameterMetadataStatus = "x-welvoro-parameter-metadata";
    public const string RequestMetadataStatus = "x-welvoro-request-metadata";
    public const string ResponseMetadataStatus = "x-welvoro-response-metadata";
    public const string XWelvoroResponseMetadata = "x-welvoro-response";
    public const string XWelvoroApiVersions = "x-welvoro-api-versions";
    public const string SecurityMode = "x-welvoro-security-mode";
    public const string OperationCount = "x-welvoro-operation-count";
    public const string DiscoveryLinks = "x-welvoro-discovery-links";
}

/// <summary>The fixed values the OpenAPI document is written with.</summary>
public static class RestApiCatalogueConventions
{
    /// <summary>
    /// The value of the openapi member; it goes with the JSON Schema dialect below.
    /// </summary>
    public const string OpenApiVersion = "3.1.0";
    public const string JsonSchemaDialect = "https://json-schema.org/draft/2020-12/schema";
    public const string Title = "WELVORO API";
    public const string Description = "The REST operations the WELVORO API maps.";

    /// <summary>HEAD answers are GET's without a body, so HEAD operations are not documented on their own.</summary>
    public const string ExcludedHttpMethod = "HEAD";

    public const string DefaultResponseDescription = "Response not described.";
    public const string UnspecifiedResponseMetadata = "unspecified";
    public const string FormContentType = "multipart/form-data";
    public const string ObjectSchemaType = "object";
    /// <summary>
    /// The key of the security scheme under components.securitySchemes. An http type with the
    /// bearer scheme is OpenAPI's way of describing bearer-token authentication.
    /// </summary>
    public const string BearerAuthenticationScheme = "bearerAuth";
    public const string HttpSecuritySchemeType = "http";
    public const string BearerScheme = "bearer";
    /// <summary>
    /// A "$ref" with this prefix points into components.schemas of the same document.
    /// </summary>
    public const string OpenApiReferenceMember = "$ref";
    public const string LocalSchemaReferencePrefix = "#/components/schemas/";
}
