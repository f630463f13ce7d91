/*
 * Builds a small REST catalogue with four entries: a GET with a route value and two responses, a
 * HEAD copy of that GET, a HEAD-only path and a form upload. It converts the catalogue with
 * RestApiOpenApiDocument.Create and walks the resulting JsonNode tree. The assertions cover which
 * paths and methods survive, required flags, bearer security, schema references rewritten into
 * components, multipart bodies and the operation count.
 */
using System.Text.Json.Nodes;
using WELVORO.Api.Services.RestApiCatalogue;
using Xunit;

namespace WELVORO.Tests.McpWorkers;

public sealed class OpenApiDocumentTests
{
    /// <summary>
    /// Fills the positional record arguments with the path reused and fixed text values; callers
    /// set the rest with a with-expression.
    /// </summary>
    private static RestApiOperation Operation(string method, string path, params RestApiParameter[] parameters) =>
        new(method, path, path, null, null, null, parameters, null, "described", "none", "described");

    [Fact]
    public void Document_lists_each_path_and_method_once_without_head_and_points_references_into_its_components()
    {
        // The route value is passed as not required, yet the document still marks it required.
        var get = Operation("GET", "/api/things/{id}", new RestApiParameter("id", RestApiParameterSource.RouteValue, "int", false)) with
        {
            Name = "GetThing",
            Responses = [new RestApiResponse(200, "thing", []), new RestApiResponse(404, null, [])],
            RequiresBearerToken = true
        };
        var upload = Operation("POST", "/api/upload",
            new RestApiParameter("file", RestApiParameterSource.Form, "file", true),
            new RestApiParameter("note", RestApiParameterSource.Form, "text", false),
            new RestApiParameter("X-Upload-Id", RestApiParameterSource.Header, "text", false));
        // The schema's own reference points at #/properties/parent, relative to the schema, so the
        // document must move it under #/components/schemas/thing.
        var catalogue = new RestApiCatalogueDocument(
            [get, get with { Method = "HEAD" }, Operation("HEAD", "/api/ping"), upload],
            new Dictionary<string, RestApiSchema>
            {
                ["thing"] = new("Thing", "generated", JsonNode.Parse("""{"type":"object","properties":{"child":{"$ref":"#/properties/parent"}}}"""))
            });

        var document = RestApiOpenApiDocument.Create(catalogue);

        var paths = document["paths"]!.AsObject();
        // A path offered only through HEAD is left out altogether.
        Assert.False(paths.ContainsKey("/api/ping"));
        var thing = paths["/api/things/{id}"]!.AsObject();
        Assert.Equal(["get"], thing.Select(pair => pair.Key));
        var operation = thing["get"]!;
        Assert.Equal("GetThing", operation["operationId"]!.GetValue<string>());
        // A route value is always required, and the bearer scheme is named where a token is asked.
        Assert.True(operation["parameters"]![0]!["required"]!.GetValue<bool>());
        Assert.NotNull(operation["security"]![0]!["bearerAuth"]);
        Assert.Equal("#/components/schemas/thing",
            operation["responses"]!["200"]!["content"]!["application/json"]!["schema"]!["$ref"]!.GetValue<string>());
        // The 404 response has no schema, so it gets no content entry.
        Assert.Null(operation["responses"]!["404"]!["content"]);
        Assert.Equal("#/components/schemas/thing/properties/parent",
            document["components"]!["schemas"]!["thing"]!["properties"]!["child"]!["$ref"]!.GetValue<string>());

        // Form fields become one multipart body that requires the required ones, and only the header stays a parameter; no response is described, so the default stands.
        var post = paths["/api/upload"]!["post"]!;
        Assert.Equal(["X-Upload-Id"], post["parameters"]!.AsArray().Select(parameter => parameter!["name"]!.GetValue<string>()));
        var form = post["requestBody"]!["content"]!["multipart/form-data"]!["schema"]!;
        Assert.Equal(["file"], form["required"]!.AsArray().Select(name => name!.GetValue<string>()));
        Assert.True(post["requestBody"]!["required"]!.GetValue<bool>());
        Assert.NotNull(post["responses"]!["default"]);
        // The upload never sets RequiresBearerToken, so its security list is empty.
        Assert.Empty(post["security"]!.AsArray());
        // The count is 4, the number of catalogue entries including both HEAD ones, though only
        // two operations reach paths.
        Assert.Equal(4, document["x-welvoro-operation-count"]!.GetValue<int>());
    }
}
