/*
 * The catalogue service keeps providers, options and cached state, and the shown helpers turn API
 * metadata into schema data. A binding source is mapped to a short label, JSON schema nodes are
 * walked recursively to drop array-valued "$defs" entries, and SchemaGenerator records one schema
 * per type in a sorted dictionary. The dictionary key is also the id that callers reference.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using Localization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Patterns;
using Microsoft.Extensions.Options;

namespace WELVORO.Api.Services.RestApiCatalogue;

public sealed partial class RestApiCatalogueService
{
    private IApiDescriptionGroupCollectionProvider _descriptionProvider;
    private EndpointDataSource _endpointDataSource;
    private IOptions<Microsoft.AspNetCore.Http.Json.JsonOptions> _jsonOptions;
    private IOptions<WELVORO.Core.Configuration.WelvoroConfiguration> _welvoroConfiguration;
    private readonly object _descriptionProviderSnapshotGate = new();
    /// <summary>
    /// Starts as an empty array, never null, so it can be read before any snapshot is stored.
    /// </summary>
    private Endpoint[] _lastDescriptionProviderSnapshot = Array.Empty<Endpoint>();
    private int _cachedSchemaDefinitionCount;
    /// <summary>
    /// Marked null! only to silence nullable warnings, so the field really holds null until a
    /// document is assigned.
    /// </summary>
    private RestApiCatalogueDocument _cachedDocument = null!;

    /// <summary>
    /// A null source, Body, Services or any other unlisted source returns null. Form and FormFile
    /// both map to "Form".
    /// </summary>
    private static string? GetParameterBindingSource(BindingSource? bindingSource)
    {
        if (bindingSource == null)
        {
            return null;
        }

        // Compares Id strings, not instances, so any BindingSource with a matching Id gives the
        // same label.
        var sourceId = bindingSource.Id;
        if (sourceId == BindingSource.Path.Id) return "Path";
        if (sourceId == BindingSource.Query.Id) return "Query";
        if (sourceId == BindingSource.Header.Id) return "Header";
        if (sourceId == BindingSource.Form.Id) return "Form";
        if (sourceId == BindingSource.FormFile.Id) return "Form";
        return null;
    }

    internal static void NormalizeNode(JsonNode? node)
    {
        if (node is null)
        {
            return;
        }

        if (node is JsonObject objectNode)
        {
            // Only an array-valued "$defs" is removed. An object-valued "$defs" stays and is
            // recursed into like any other child.
            if (objectNode["$defs"] is JsonArray)
            {
                objectNode.Remove("$defs");
            }

            // Values are copied first so the recursion walks a fixed list rather than the live
            // object.
            var children = objectNode.Select(static pair => pair.Value).ToArray();
            foreach (var child in children)
            {
                NormalizeNode(child);
            }

            return;
        }

        if (node is JsonArray arrayNode)
        {
            foreach (var child in arrayNode)
            {
                NormalizeNode(child);
            }
        }
    }

    /// <summary>
    /// Both fields start as null! and must be set before RegisterSchema is called.
    /// </summary>
    private sealed class SchemaGenerator
    {
        public SortedDictionary<string, RestApiSchema> schemas = null!;
        public JsonSerializerOptions serializerOptions = null!;

        /// <summary>
        /// Returns null for null, void or IResult. Otherwise it returns the id, even when schema
        /// export failed.
        /// </summary>
        internal string? RegisterSchema(Type? type)
        {
            if (type == null || type == typeof(void) || type == typeof(IResult))
            {
                return null;
            }

            // FullName is null for some types, such as generic type parameters, so Name is used
            // instead.
            var schemaName = type.FullName ?? type.Name;
            var schemaId = Messages.Bzd() + SanitizeSchemaName(schemaName);
            // The first type registered under an id wins. Another type whose sanitized name
            // collides reuses that entry without its own schema.
            if (!schemas.ContainsKey(schemaId))
            {
                try
                {
                    JsonNode? schema;
                    // File types get hand-built schemas here. The single-file check runs before
                    // the file-collection check.
                    if (typeof(IFormFile).IsAssignableFrom(type))
                    {
                        schema = new JsonObject
                        {
                            [Messages.BE()] = Messages.Bl(),
                            [Messages.LN()] = Messages.BzD()
                        };
                    }
                    else if (typeof(IEnumerable<IFormFile>).IsAssignableFrom(type))
                    {
                        schema = new JsonObject
                        {
                            [Messages.BE()] = Messages.BmS(),
                            [Messages.nA()] = new JsonObject
                            {
                                [Messages.BE()] = Messages.Bl(),
                                [Messages.LN()] = Messages.BzD()
                            }
                        };
                    }
                    else
                    {
                        schema = JsonSchemaExporter.GetJsonSchemaAsNode(serializerOptions, type);
                    }

                    schemas[schemaId] = new RestApiSchema(schemaName, Messages.sL(), schema);
                }
                catch (Exception ex) when (ex is NotSupportedException || ex is InvalidOperationException || ex is ArgumentException)
                {
                    schemas[schemaId] = new RestApiSchema(schemaName, Messages.EUQ(), null);
                }
            }

            return schemaId;
        }
    }
}
