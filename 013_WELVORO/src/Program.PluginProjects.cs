/*
 * Handles three plugin HTTP operations: scaffolding a project, repairing plugin references, and
 * reporting a plugin's hashes. Each handler first asks the local worker router whether plugin work
 * should be proxied. If so, it creates a client for that worker and forwards the request, passing
 * the worker's raw reply back through ToProxyResult. Otherwise the work runs in-process through
 * PluginManagementService or PluginAlgorithmLoader.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Core;
using WELVORO.Core.Models;
using WELVORO.Optimization;
using WELVORO.Platform.Contracts;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Server;
using Serilog;
using Serilog.Events;


public partial class Program
{
    private static async Task<Microsoft.AspNetCore.Http.IResult> ScaffoldPluginProjectAsync(
        HttpContext http,
        LocalExecutionWorkerRouter localWorker,
        RemoteWorkerClientFactory workerClientFactory,
        PluginScaffoldRequest request,
        PluginManagementService service)
    {
        // When proxying, the local service is not called at all, so the worker alone decides the
        // outcome and status code.
        if (localWorker.ShouldProxyPlugins)
        {
            using var client = workerClientFactory.CreateClient(localWorker.WorkerName, true);
            // A null client yields a 503 instead of falling back to local scaffolding, so the
            // request is never handled in both places.
            if (client == null)
                return Results.Problem($"Local worker '{localWorker.WorkerName}' is unavailable for plugin scaffolding.", statusCode: StatusCodes.Status503ServiceUnavailable);
            return ToProxyResult(await client.PostJsonRawAsync("/api/plugins/scaffold", request));
        }

        var response = service.ScaffoldPlugin(request);
        // A failed scaffold still returns the full response body, with status 400, so the caller
        // can see why it failed.
        return response.Success ? Results.Ok(response) : Results.BadRequest(response);
    }

    private static async Task<Microsoft.AspNetCore.Http.IResult> RepairPluginReferencesAsync(
        HttpContext http,
        LocalExecutionWorkerRouter localWorker,
        RemoteWorkerClientFactory workerClientFactory,
        PluginReferenceRepairRequest request,
        PluginManagementService service)
    {
        if (localWorker.ShouldProxyPlugins)
        {
            using var client = workerClientFactory.CreateClient(localWorker.WorkerName, true);
            if (client == null)
                return Results.Problem($"Local worker '{localWorker.WorkerName}' is unavailable for plugin reference repair.", statusCode: StatusCodes.Status503ServiceUnavailable);
            return ToProxyResult(await client.PostJsonRawAsync("/api/plugins/repair-references", request));
        }

        try
        {
            return Results.Ok(service.RepairPluginReferences(request));
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or System.Xml.XmlException or ArgumentException)
        {
            return Results.BadRequest(ToErrorResponse(ex));
        }
    }

    private static async Task<Microsoft.AspNetCore.Http.IResult> GetPluginHashAsync(
        HttpContext http,
        LocalExecutionWorkerRouter localWorker,
        RemoteWorkerClientFactory workerClientFactory,
        string name,
        PluginAlgorithmLoader loader)
    {
        if (localWorker.ShouldProxyPlugins)
        {
            using var client = workerClientFactory.CreateClient(localWorker.WorkerName, true);
            if (client == null)
                return Results.Problem($"Local worker '{localWorker.WorkerName}' is unavailable for plugin hashing.", statusCode: StatusCodes.Status503ServiceUnavailable);
            // The name is escaped so it stays one path segment; for example "a/b" is sent as
            // "a%2Fb".
            return ToProxyResult(await client.ProxyGetAsync($"/api/plugins/{Uri.EscapeDataString(name)}/hash"));
        }

        var hash = loader.GetPluginHash(name);
        return Results.Ok(new PluginHashResponse
        {
            Name = name,
            Hash = hash,
            RuntimePayloadHash = loader.GetPluginRuntimePayloadHash(name),
            IsLoaded = hash != null
        });
    }
}
