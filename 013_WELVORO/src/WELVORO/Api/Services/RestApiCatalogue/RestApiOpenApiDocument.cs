/*
 * Turns a REST API catalogue into an OpenAPI-style JSON document, with paths, per-method operation
 * objects, component schemas and a bearer security scheme. Create groups catalogue operations by
 * path and HTTP method and builds each operation object from the first entry of its group. That
 * object holds the non-body parameters, responses keyed by status, a request body and a security
 * requirement. It then deep-copies each catalogue schema and passes the copy to
 * EnrichSchemaReferences. That method rewrites local "#..." references in place, prefixing them
 * with the local schema reference prefix and that schema's id, before the copy is stored under its
 * id.
 */
using System.Text.Json.Nodes;

namespace WELVORO.Api.Services.RestApiCatalogue;

public static partial class RestApiOpenApiDocument
{
    public static JsonObject Create(RestApiCatalogueDocument catalogue)
    {
        var paths = new JsonObject();
        // Operations sharing a path and method collapse into one entry; only the first shapes the
        // output, and the others add only their ApiVersionLabel further down.
        foreach (var group in catalogue.Operations.GroupBy(operation => (operation.Path, operation.Method)))
        {
            var operation = group.First();
            // The excluded method is skipped before any path item is created, so a path with only
            // that method never appears in the paths object.
            if (operation.Method == RestApiCatalogueConventions.ExcludedHttpMethod)
                continue;

            // An existing path item is reused, so GET and POST on the same path end up as sibling
            // keys of one object.
            if (paths[operation.Path] is not JsonObject pathItem)
            {
                pathItem = new JsonObject();
                paths[operation.Path] = pathItem;
            }

            JsonArray parameters = [];
            // Body and form parameters are left out here; form parameters are turned into a
            // request body below, and a body comes from operation.RequestBody.
            foreach (var parameter in operation.Parameters.Where(parameter => parameter.Source is not RestApiParameterSource.Body and not RestApiParameterSource.Form))
            {
                // Route values are always marked required, whatever their own Required flag says.
                var node = new JsonObject
                {
                    [RestApiJsonFields.Name] = parameter.Name,
                    [RestApiJsonFields.Source] = parameter.Source,
                    [RestApiJsonFields.Required] = parameter.Source == RestApiParameterSource.RouteValue || parameter.Required,
                    [RestApiJsonFields.SchemaId] = Json(parameter.SchemaId),
                    [RestApiJsonFields.RouteConstraints] = Json(parameter.RouteConstraints),
                    [RestApiJsonFields.CatchAll] = parameter.CatchAll,
                    [RestApiJsonFields.OptionalRouteSegment] = parameter.OptionalRouteSegment
                };
                if (parameter.Description is not null) node[RestApiJsonFields.Description] = parameter.Description;
                // The default is written inside the parameter's schema object, and it is cloned
                // because a JsonNode can belong to only one parent.
                if (parameter.DefaultValue is not null)
                    ((JsonObject)node[RestApiJsonFields.SchemaId]!)[RestApiJsonFields.DefaultValue] = parameter.DefaultValue.DeepClone();
                parameters.Add(node);
            }

            JsonObject responses = [];
            foreach (var response in operation.Responses)
            {
                // The description always comes from StatusCode, so a response keyed by a status
                // pattern still reads "HTTP 0" if its code is 0.
                var item = new JsonObject { [RestApiJsonFields.Description] = $"HTTP {response.StatusCode}" };
                if (response.SchemaId is not null)
                    item[RestApiJsonFields.Content] = Json(response.ContentTypes.Count > 0 ? response.ContentTypes : ["application/json"], response.SchemaId);

                var headers = response.Headers;
                if (headers is not null && headers.Count > 0)
                {
                    JsonObject headerProperties = [];
                    foreach (var header in headers)
                    {
                        JsonObject headerItem = new()
                        {
                            [RestApiJsonFields.Required] = header.Required,
                            [RestApiJsonFields.SchemaId] = Json(header.SchemaId)
                        };
                        if (header.Description is not null) headerItem[RestApiJsonFields.Description] = header.Description;
                        headerProperties[header.Name] = headerItem;
                    }

                    item[RestApiJsonFields.Headers] = headerProperties;
                }

                // Key precedence is StatusPattern, then the numeric code, then the default key: a
                // null pattern with code 200 gives "200", and code 0 gives the default key. A
                // later response with the same key overwrites an earlier one.
                var statusKey = response.StatusPattern ?? (response.StatusCode != 0 ? response.StatusCode.ToString() : RestApiJsonFields.DefaultResponseStatus);
                responses[statusKey] = item;
            }

            // Every operation keeps at least one response entry, and this placeholder is marked as
            // unspecified metadata.
            if (responses.Count == 0)
            {
                responses[RestApiJsonFields.DefaultResponseStatus] = new JsonObject
                {
                    [RestApiJsonFields.Description] = RestApiCatalogueConventions.DefaultResponseDescription,
                    [RestApiJsonFields.XWelvoroResponseMetadata] = RestApiCatalogueConventions.UnspecifiedResponseMetadata
                };
            }

            JsonObject? requestBody = null;
            var body = operation.RequestBody;
            // An explicit request body takes priority, so form parameters are ignored whenever
            // RequestBody is set.
            if (body is not null)
            {
                requestBody = new JsonObject
                {
                    [RestApiJsonFields.Required] = body.Required,
                    [RestApiJsonFields.Content] = Json(body.ContentTypes, body.SchemaId)
                };
            }
            else
            {
                // Form parameters become the properties of a single object schema under the form
                // content type.
                var formParameters = operation.Parameters.Where(parameter => parameter.Source == RestApiParameterSource.Form).ToArray();
                if (formParameters.Length != 0)
                {
                    JsonObject properties = [];
                    foreach (var parameter in formParameters)
                        properties[parameter.Name] = Json(parameter.SchemaId);

                    requestBody = new JsonObject
                    {
                        [RestApiJsonFields.Required] = formParameters.Any(parameter => parameter.Required),
                        [RestApiJsonFields.Content] = new JsonObject
                        {
                            [RestApiCatalogueConventions.FormContentType] = new JsonObject
                            {
                                [RestApiJsonFields.SchemaId] = new JsonObject
                                {
                                    [RestApiJsonFields.Type] = RestApiCatalogueConventions.ObjectSchemaType,
                                    [RestApiJsonFields.Properties] = properties,
                                    [RestApiJsonFields.Required] = Json(formParameters.Where(parameter => parameter.Required).Select(parameter => parameter.Name))
                                }
                            }
                        }
                    };
                }
            }

            JsonObject operationItem = new()
            {
                [RestApiJsonFields.OperationId] = operation.OperationId,
                [RestApiJsonFields.Tags] = Json(operation.Tags),
                [RestApiJsonFields.Parameters] = parameters,
                [RestApiJsonFields.Responses] = responses
            };

            // A bearer requirement is an array with one scheme entry and an empty scope list;
            // otherwise an empty array is written instead of leaving the key out.
            operationItem[RestApiJsonFields.Security] = operation.RequiresBearerToken
                ? new JsonArray(new JsonObject { [RestApiCatalogueConventions.BearerAuthenticationScheme] = new JsonArray() })
                : [];
            operationItem[RestApiJsonFields.RoutePattern] = operation.RoutePattern;
            operationItem[RestApiJsonFields.ApiExplorerVisible] = operation.ApiExplorerVisible;
            operationItem[RestApiJsonFields.ParameterMetadataStatus] = operation.ParameterMetadataStatus;
            operationItem[RestApiJsonFields.RequestMetadataStatus] = operation.RequestMetadataStatus;
            operationItem[RestApiJsonFields.ResponseMetadataStatus] = operation.ResponseMetadataStatus;
            // methodItem is the same object as operationItem, so the optional members below land
            // on it.
            var methodItem = operationItem;
            if (operation.Summary is not null) methodItem[RestApiJsonFields.Summary] = operation.Summary;
            if (operation.Description is not null) methodItem[RestApiJsonFields.Description] = operation.Description;
            if (requestBody is not null)
                methodItem[RestApiJsonFields.RequestBody] = requestBody;
            // A version list appears only when several operations share the path and method; two
            // operations give a two-element array in group order.
            if (group.Count() > 1)
            {
                methodItem[RestApiJsonFields.XWelvoroApiVersions] = Json(group.Select(routeOperation => routeOperation.ApiVersionLabel));
            }
            // Method keys are lowercased, so "GET" is stored as "get".
            pathItem[operation.Method.ToLowerInvariant()] = methodItem;
        }

        JsonObject? schemas = [];
        foreach (var (id, schema) in catalogue.Schemas)
        {
            // The clone keeps reference rewriting from changing the catalogue's own schema, and a
            // schema with no body becomes an object holding only its status.
            var node = schema.Schema?.DeepClone() ?? new JsonObject { [RestApiJsonFields.Status] = schema.Status };
            // With reference "#/a", the stored value becomes the local schema reference prefix,
            // then the id, then "/a".
            EnrichSchemaReferences(node, $"{RestApiCatalogueConventions.LocalSchemaReferencePrefix}{id}");
            schemas[id] = node;
        }

        // The info version comes from the catalogue's format version, and every operation that
        // needs a token refers to the single bearer scheme defined here.
        return new JsonObject
        {
            [RestApiJsonFields.OpenApi] = RestApiCatalogueConventions.OpenApiVersion,
            [RestApiJsonFields.JsonSchemaDialect] = RestApiCatalogueConventions.JsonSchemaDialect,
            [RestApiJsonFields.Info] = new JsonObject { [RestApiJsonFields.Title] = RestApiCatalogueConventions.Title, [RestApiJsonFields.Version] = catalogue.FormatVersion, [RestApiJsonFields.Description] = RestApiCatalogueConventions.Description },
            [RestApiJsonFields.SecurityMode] = catalogue.SecurityMode,
            [RestApiJsonFields.OperationCount] = catalogue.OperationCount,
            [RestApiJsonFields.DiscoveryLinks] = new JsonArray(catalogue.DiscoveryLinks.Select(link => (JsonNode)link).ToArray()),
            [RestApiJsonFields.Paths] = paths,
            [RestApiJsonFields.Components] = new JsonObject
            {
                [RestApiJsonFields.Schemas] = schemas,
                [RestApiJsonFields.SecuritySchemes] = new JsonObject
                {
                    [RestApiCatalogueConventions.BearerAuthenticationScheme] = new JsonObject
                    {
                        [RestApiJsonFields.Type] = RestApiCatalogueConventions.HttpSecuritySchemeType,
                        [RestApiJsonFields.Scheme] = RestApiCatalogueConventions.BearerScheme
                    }
                }
            }
        };
    }

    /// <summary>
    /// Walks a node tree depth-first and rewrites each qualifying "$ref"-style member in place;
    /// null nodes and plain values are ignored.
    /// </summary>
    private static void EnrichSchemaReferences(JsonNode? node, string referenceBase)
    {
        if (node is JsonObject obj)
        {
            // Only string references starting with '#' are rewritten, and ones already carrying
            // the local prefix are left alone so the prefix is never added twice.
            if (obj[RestApiCatalogueConventions.OpenApiReferenceMember] is JsonValue referenceValue &&
                referenceValue.TryGetValue<string>(out var reference) && reference.StartsWith('#') &&
                !reference.StartsWith(RestApiCatalogueConventions.LocalSchemaReferencePrefix, StringComparison.Ordinal))
                obj[RestApiCatalogueConventions.OpenApiReferenceMember] = referenceBase + reference[1..];

            // Recurses into every non-null member, so references nested at any depth, including
            // inside arrays, are rewritten.
            foreach (var child in obj.Select(pair => pair.Value).Where(value => value is not null).ToArray())
                EnrichSchemaReferences(child, referenceBase);
        }
        else if (node is JsonArray array)
        {
            // Array items are visited the same way, so references in lists of schemas are also
            // reached.
            foreach (var child in array.Where(value => value is not null))
                EnrichSchemaReferences(child, referenceBase);
        }
    }
}
