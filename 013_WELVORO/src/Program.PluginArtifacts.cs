/*
 * Serves plugin artifact catalogs, artifact content and plugin workspace settings, either locally
 * or by forwarding to a worker. Every handler first checks router.ShouldProxyPlugins. When it is
 * set, the handler creates a client for router.WorkerName, returns a 503 problem if none is
 * available, and otherwise relays the worker's reply through ToProxyResult. When it is not set,
 * the handler answers from the local catalog or management service. Only the settings update
 * converts thrown exceptions into 400 responses.
 */
using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using System.IO.Compression;
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Microsoft.AspNetCore.Cors.Infrastructure;
using WELVORO.Api.Mcp;
using WELVORO.Api.Models;
using WELVORO.Api.Security;
using WELVORO.Api.Services;
using WELVORO.Core.Plugins;
using WELVORO.Core.Resources;
using WELVORO.Engine;
using WELVORO.Core.Licensing;
using WELVORO.Data;
using WELVORO.Platform.Contracts;
using WELVORO.Licensing.Client;
using WELVORO.Optimization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.DependencyInjection.Extensions;
using ModelContextProtocol.Server;
using Microsoft.Extensions.Primitives;
using Serilog;
using Serilog.Events;
using Serilog.Context;

#pragma warning disable CS1591 // Minimal API route handlers are documented via usage; cluttering them with XML doc adds no value here.

/// <summary>
/// WELVORO.Api host — minimal API endpoints exposed over HTTP/JSON.
/// </summary>
public partial class Program
{
    /// <summary>
    /// Returns the catalog for one plugin, either from the worker or from
    /// artifactCatalog.GetCatalog.
    /// </summary>
    private static async Task<IResult> GetPluginArtifactCatalogAsync(
        LocalExecutionWorkerRouter router,
        RemoteWorkerClientFactory clientFactory,
        string pluginId,
        PluginArtifactCatalogService artifactCatalog)
    {
        if (router.ShouldProxyPlugins)
        {
            // With using var, the client is disposed when the proxy branch returns, including the
            // early 503 return.
            using var workerClient = clientFactory.CreateClient(router.WorkerName, true);
            // A null client means the named worker cannot be reached, so the request fails with
            // 503 instead of falling back to local data.
            if (workerClient == null)
            {
                return Results.Problem(Localization.Messages.edN() + router.WorkerName + Localization.Messages.edn(), statusCode: 503);
            }

            // A blank or whitespace pluginId selects a different worker path with no id. Otherwise
            // the id is escaped, so an id such as "a/b" becomes "a%2Fb" and stays a single path
            // segment.
            var path = string.IsNullOrWhiteSpace(pluginId)
                ? Localization.Messages.edq()
                : Localization.Messages.edQ() + Uri.EscapeDataString(pluginId);
            return ToProxyResult(await workerClient.ProxyGetAsync(path, default));
        }

        // Locally, pluginId is passed as given, even when it is blank.
        return Results.Ok(artifactCatalog.GetCatalog(pluginId));
    }

    private static async Task<IResult> GetPluginArtifactContentAsync(
        LocalExecutionWorkerRouter router,
        RemoteWorkerClientFactory clientFactory,
        string artifactName,
        PluginArtifactCatalogService artifactService)
    {
        if (router.ShouldProxyPlugins)
        {
            using var workerClient = clientFactory.CreateClient(router.WorkerName, true);
            if (workerClient == null)
            {
                return Results.Problem(Localization.Messages.edN() + router.WorkerName + Localization.Messages.edn(), statusCode: 503);
            }

            // The artifact name is escaped and placed between two path pieces, so characters like
            // '/' or '?' cannot change the route.
            var path = Localization.Messages.edR() + Uri.EscapeDataString(artifactName) + Localization.Messages.edr();
            return ToProxyResult(await workerClient.ProxyGetAsync(path, default));
        }

        // A false return from TryGetContent yields 404. A true return sends the content as UTF-8
        // text with a fixed content type.
        return artifactService.TryGetContent(artifactName, out var content)
            ? Results.Content(content, Localization.Messages.BZe(), Encoding.UTF8)
            : Results.NotFound();
    }

    private static async Task<IResult> GetPluginWorkspaceSettingsAsync(
        LocalExecutionWorkerRouter router,
        RemoteWorkerClientFactory clientFactory,
        PluginManagementService managementService)
    {
        if (router.ShouldProxyPlugins)
        {
            using var workerClient = clientFactory.CreateClient(router.WorkerName, true);
            if (workerClient == null)
            {
                return Results.Problem(Localization.Messages.edN() + router.WorkerName + Localization.Messages.edn(), statusCode: 503);
            }

            // The read uses the same worker path that the update handler posts to.
            return ToProxyResult(await workerClient.ProxyGetAsync(Localization.Messages.ElV(), default));
        }

        return Results.Ok(managementService.GetSettings());
    }

    private static async Task<IResult> UpdatePluginWorkspaceSettingsAsync(
        LocalExecutionWorkerRouter router,
        RemoteWorkerClientFactory clientFactory,
        UpdatePluginWorkspaceSettingsRequest updateRequest,
        PluginManagementService managementService)
    {
        // The try block covers both branches, so failures while proxying or saving locally are
        // reported the same way.
        try
        {
            if (router.ShouldProxyPlugins)
            {
                using var workerClient = clientFactory.CreateClient(router.WorkerName, true);
                if (workerClient == null)
                {
                    return Results.Problem(Localization.Messages.edN() + router.WorkerName + Localization.Messages.edn(), statusCode: 503);
                }

                // The request body is posted to the worker as JSON, and the worker's reply is
                // relayed as is.
                return ToProxyResult(await workerClient.PostJsonRawAsync(Localization.Messages.ElV(), updateRequest, default));
            }

            return Results.Ok(await managementService.SaveSettingsAsync(updateRequest));
        }
        catch (Exception ex) when (ex is not ProfessionalTierRequiredException)
        {
            // ProfessionalTierRequiredException is excluded by the filter, so it leaves this
            // handler uncaught. Every other exception becomes a 400 built by ToErrorResponse.
            return Results.BadRequest(ToErrorResponse(ex));
        }
    }
}
