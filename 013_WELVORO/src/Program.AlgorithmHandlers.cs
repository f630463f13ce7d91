/*
 * Defines the HTTP handlers for stopping the native execution boundary, listing algorithms,
 * previewing declared instruments, reading algorithm source and listing plugins. Each handler
 * except the stop handler first asks the router whether to proxy. When proxying, it creates a
 * remote client for the router's worker, disposes it after the call, and passes the worker's
 * response through ToProxyResult. Otherwise it answers from local services.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Execution;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;

public partial class Program
{
    /// <summary>
    /// Awaits the boundary stop with the request's cancellation token and returns the resulting
    /// status with 200.
    /// </summary>
    private static async Task<IResult> StopBoundaryAsync(NativeExecutionBoundaryService boundaryService, CancellationToken stopToken)
    {
        NativeExecutionBoundaryStatusResponse status = await boundaryService.StopAsync(stopToken);
        return Results.Ok(status);
    }

    private static async Task<IResult> ListAlgorithmsAsync(LocalExecutionWorkerRouter router, RemoteWorkerClientFactory workerFactory, AlgorithmDiscoveryService algorithmDiscovery)
    {
        if (router.ShouldProxyCatalogs)
        {
            using RemoteWorkerClient? client = workerFactory.CreateClient(router.WorkerName, true);
            // A null client yields 503 naming the worker, and the handler does not fall back to
            // the local catalog.
            if (client == null)
            {
                return Results.Problem(Localization.Messages.edN() + router.WorkerName + Localization.Messages.edn(), statusCode: 503);
            }

            // Passing default means the forwarded GET is not cancelled if the caller disconnects.
            return ToProxyResult(await client.ProxyGetAsync(Localization.Messages.Elb(), default));
        }

        IEnumerable<AlgorithmInfo> algorithms = algorithmDiscovery.GetAlgorithms();
        // Sorts by Category, then by Name, using ordinal case-insensitive comparison, so
        // categories "beta" and "Alpha" come out as "Alpha", "beta".
        return Results.Ok(algorithms.OrderBy(static algorithm => algorithm.Category, StringComparer.OrdinalIgnoreCase).ThenBy(static algorithm => algorithm.Name, StringComparer.OrdinalIgnoreCase).ToList<AlgorithmInfo>());
    }

    private static async Task<IResult> PreviewInstrumentsAsync(LocalExecutionWorkerRouter router, RemoteWorkerClientFactory workerFactory, string name, JsonElement body, BacktestService backtests)
    {
        if (router.ShouldProxyCatalogs)
        {
            using RemoteWorkerClient? client = workerFactory.CreateClient(router.WorkerName, true);
            if (client == null)
            {
                return Results.Problem(Localization.Messages.edO(), statusCode: 503);
            }

            // Escaping keeps the name inside one path segment, so "my algo" is sent as
            // "my%20algo".
            string relativeUrl = Localization.Messages.edo() + Uri.EscapeDataString(name) + Localization.Messages.eAr();
            // The JSON body is forwarded as its raw text, encoded as UTF-8 bytes.
            return ToProxyResult(await client.ProxyPostAsync(relativeUrl, Encoding.UTF8.GetBytes(body.GetRawText()), Localization.Messages.BZe(), default));
        }

        try
        {
            // ReadPreview parses the body for the named algorithm, and PreviewDeclaredInstruments
            // builds the response from that result.
            return Results.Ok<DeclaredInstrumentsPreviewResponse>(backtests.PreviewDeclaredInstruments(AlgorithmInstrumentDeclarations.ReadPreview(body, name)));
        }
        catch (Exception ex)
        when (ex is ArgumentException or InvalidOperationException or JsonException)
        {
            // Only argument, invalid-operation and JSON errors become 400. The message appears
            // both as error and as the single errors entry, and instruments is empty. Any other
            // exception propagates.
            return Results.BadRequest(new
            {
                error = ex.Message,
                errors = new string[] { ex.Message },
                instruments = Array.Empty<BacktestInstrumentRequest>()
            });
        }
    }

    private static async Task<IResult> GetAlgorithmSourceAsync(LocalExecutionWorkerRouter router, RemoteWorkerClientFactory workerFactory, string? path, string algorithmId, BacktestService sourceReader)
    {
        if (router.ShouldProxyCatalogs)
        {
            using RemoteWorkerClient? client = workerFactory.CreateClient(router.WorkerName, true);
            if (client == null)
            {
                return Results.Problem(Localization.Messages.edO(), statusCode: 503);
            }

            // A null path adds no query. Otherwise the escaped path is appended to the source URL.
            string versionQuery = path == null ? string.Empty : Localization.Messages.edP() + Uri.EscapeDataString(path);
            return ToProxyResult(await client.ProxyGetAsync(Localization.Messages.edo() + Uri.EscapeDataString(algorithmId) + Localization.Messages.eAs() + versionQuery, default));
        }

        AlgorithmSourceResponse? source = sourceReader.ReadAlgorithmSource(algorithmId, path);
        if (source != null)
        {
            return Results.Ok(source);
        }

        // ReadAlgorithmSource returning null maps to 404.
        return Results.NotFound(new { error = Localization.Messages.edp() });
    }

    private static async Task<IResult> ListPluginsAsync(LocalExecutionWorkerRouter router, RemoteWorkerClientFactory workerFactory, PluginAlgorithmLoader pluginLoader)
    {
        // Uses ShouldProxyPlugins rather than ShouldProxyCatalogs, so plugin listing is proxied
        // independently of the catalog endpoints.
        if (router.ShouldProxyPlugins)
        {
            using RemoteWorkerClient? client = workerFactory.CreateClient(router.WorkerName, true);
            if (client == null)
            {
                return Results.Problem(Localization.Messages.edN() + router.WorkerName + Localization.Messages.edn(), statusCode: 503);
            }

            return ToProxyResult(await client.ProxyGetAsync(Localization.Messages.ElW(), default));
        }

        // The plugin sequence is materialized with ToList before it is wrapped in the response.
        return Results.Ok(new PluginsResponse
        {
            Plugins = pluginLoader.GetPlugins().ToList()
        });
    }
}
