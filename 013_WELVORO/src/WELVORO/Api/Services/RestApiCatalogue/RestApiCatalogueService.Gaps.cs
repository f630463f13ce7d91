/*
 * Builds the REST catalogue from ASP.NET Core's API explorer descriptions and caches it.
 * GetCatalogue takes a lock and uses the current endpoint list only as a change key. When that
 * list changes, it walks every API description and turns its route, parameters, body, responses
 * and endpoint metadata into one operation. Meanwhile a single SchemaGenerator collects the schema
 * of every type it meets. The finished document is stored together with that endpoint list, so
 * later calls return the same instance until the endpoints change.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Metadata;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Patterns;
using Microsoft.Extensions.Options;

namespace WELVORO.Api.Services.RestApiCatalogue;

public sealed partial class RestApiCatalogueService
{
    public RestApiCatalogueService(
        IApiDescriptionGroupCollectionProvider descriptionProvider,
        EndpointDataSource endpointDataSource,
        IOptions<Microsoft.AspNetCore.Http.Json.JsonOptions> jsonOptions,
        IOptions<WELVORO.Core.Configuration.WelvoroConfiguration> welvoroConfiguration)
    {
        _descriptionProvider = descriptionProvider;
        _endpointDataSource = endpointDataSource;
        _jsonOptions = jsonOptions;
        _welvoroConfiguration = welvoroConfiguration;
    }

    /// <summary>
    /// The catalogue of the endpoints mapped now. It is rebuilt only when the endpoint set changes,
    /// so callers can compare instances to see a change.
    /// </summary>
    public RestApiCatalogueDocument GetCatalogue()
    {
        // The lock makes concurrent callers share one rebuild and one cached document.
        lock (_descriptionProviderSnapshotGate)
        {
            // Copying the endpoints into an array gives a fixed snapshot that can be compared now
            // and stored as the next change key.
            var endpoints = _endpointDataSource.Endpoints.ToArray();
            // SequenceEqual compares the endpoint objects in order using their default equality,
            // so a reordered, added or replaced endpoint causes a rebuild.
            if (_cachedDocument is not null && endpoints.SequenceEqual(_lastDescriptionProviderSnapshot))
                return _cachedDocument;

            // One generator serves the whole rebuild, so a type used by many operations gets a
            // single schema entry. The ordinal sorted map keeps the schema order the same from one
            // build to the next.
            var generator = new SchemaGenerator
            {
                schemas = new SortedDictionary<string, RestApiSchema>(StringComparer.Ordinal),
                serializerOptions = _jsonOptions.Value.SerializerOptions
            };
            var operations = new List<RestApiOperation>();
            foreach (var description in _descriptionProvider.ApiDescriptionGroups.Items.SelectMany(group => group.Items))
            {
                // A description without an HTTP method or a relative path cannot form an operation
                // and is skipped.
                if (description.HttpMethod is null || description.RelativePath is null)
                    continue;
                // The attribute route template is preferred because the constraints, catch-all and
                // optional flags read below are parsed from it.
                var routePattern = RoutePatternFactory.Parse(description.ActionDescriptor.AttributeRouteInfo?.Template ?? description.RelativePath);
                // Only parameters whose source GetParameterBindingSource maps are listed. A
                // parameter absent from the route pattern gets no constraints and false flags. A
                // null or DBNull default means no default; any other default is serialized with
                // the app's JSON options.
                var parameters = description.ParameterDescriptions
                    .Where(parameter => GetParameterBindingSource(parameter.Source) is not null)
                    .Select(parameter => new RestApiParameter(parameter.Name, GetParameterBindingSource(parameter.Source)!,
                        generator.RegisterSchema(parameter.Type), parameter.IsRequired)
                    {
                        RouteConstraints = routePattern.GetParameter(parameter.Name)?.ParameterPolicies
                            .Select(policy => policy.Content ?? string.Empty).ToList() ?? [],
                        CatchAll = routePattern.GetParameter(parameter.Name)?.IsCatchAll ?? false,
                        OptionalRouteSegment = routePattern.GetParameter(parameter.Name)?.IsOptional ?? false,
                        DefaultValue = parameter.DefaultValue is null or DBNull ? null : JsonSerializer.SerializeToNode(parameter.DefaultValue, generator.serializerOptions)
                    })
                    .ToList();
                // The body is the first body-bound parameter and is described separately from the
                // listed parameters.
                var body = description.ParameterDescriptions.FirstOrDefault(parameter => parameter.Source == BindingSource.Body);
                var metadata = description.ActionDescriptor.EndpointMetadata;
                // RelativePath has no leading slash, so one is added here and on the template
                // below.
                var path = "/" + description.RelativePath;
                foreach (var response in description.SupportedResponseTypes)
                    generator.RegisterSchema(response.Type);
                // A response marked as the default response gets the "default" status pattern.
                var responses = description.SupportedResponseTypes
                    .Select(response => new RestApiResponse(response.StatusCode, generator.RegisterSchema(response.Type),
                        response.ApiResponseFormats.Select(format => format.MediaType).ToList())
                    {
                        StatusPattern = response.IsDefaultResponse ? "default" : null
                    })
                    .ToList();
                // The method is uppercased, so "get" becomes "GET". A body whose description
                // declares no request formats is listed as taking application/json.
                operations.Add(new RestApiOperation(
                    description.HttpMethod.ToUpperInvariant(),
                    path,
                    "/" + (description.ActionDescriptor.AttributeRouteInfo?.Template ?? description.RelativePath),
                    metadata.OfType<IEndpointNameMetadata>().LastOrDefault()?.EndpointName,
                    metadata.OfType<IEndpointSummaryMetadata>().LastOrDefault()?.Summary,
                    metadata.OfType<IEndpointDescriptionMetadata>().LastOrDefault()?.Description,
                    parameters,
                    body is null ? null : new RestApiRequestBody(generator.RegisterSchema(body.Type), body.IsRequired)
                    {
                        ContentTypes = description.SupportedRequestFormats.Count > 0
                            ? description.SupportedRequestFormats.Select(format => format.MediaType).ToList()
                            : ["application/json"]
                    },
                    parameters.Count > 0 ? "described" : "none",
                    body is null ? "none" : "described",
                    description.SupportedResponseTypes.Count > 0 ? "described" : "none")
                {
                    // Tags from several metadata entries are merged without duplicates. A bearer
                    // token is required when any authorize data is present and no allow-anonymous
                    // metadata is.
                    Tags = metadata.OfType<ITagsMetadata>().SelectMany(tags => tags.Tags).Distinct().ToList(),
                    Responses = responses,
                    RequiresBearerToken = metadata.OfType<IAuthorizeData>().Any() && !metadata.OfType<IAllowAnonymous>().Any()
                });
            }

            // Schemas are normalised only after every operation has registered its types, so each
            // schema is processed in its final form.
            foreach (var schema in generator.schemas.Values)
                NormalizeNode(schema.Schema);
            _cachedSchemaDefinitionCount = generator.schemas.Count;
            _lastDescriptionProviderSnapshot = endpoints;
            // The security mode is "bearer" as soon as one operation needs a token.
            _cachedDocument = new RestApiCatalogueDocument(operations, generator.schemas)
            {
                SecurityMode = operations.Any(operation => operation.RequiresBearerToken) ? "bearer" : "none"
            };
            return _cachedDocument;
        }
    }

    /// <summary>A type's full name as a schema id: letters, digits and '.' kept, everything else '_'.</summary>
    private static string SanitizeSchemaName(string name)
    {
        // Example: "System.Collections.Generic.List`1" becomes
        // "System.Collections.Generic.List_1". Non-ASCII letters are replaced with '_' as well.
        var builder = new StringBuilder(name.Length);
        foreach (var character in name)
            builder.Append(char.IsAsciiLetterOrDigit(character) || character == '.' ? character : '_');
        return builder.ToString();
    }
}
