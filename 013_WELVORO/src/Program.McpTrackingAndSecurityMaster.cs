/*
 * Two handlers of the application host. The first is middleware for requests under the AppVersion
 * path. It builds a client identity from request headers and, for POST bodies, from the parsed MCP
 * payload. It then authorizes the caller by remote IP through McpServerControlService. Each
 * request is recorded either as one rejected entry or as a begin/complete pair around the rest of
 * the pipeline. The second leases a cTrader account data service, downloads the security master,
 * reloads symbol properties on success and returns file paths with counts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Api.Mcp;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Api.Services;
using WELVORO.Api.Services.DataOps;
using WELVORO.Core.Services;
using WELVORO.CTrader.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Messages = Localization.Messages;

public partial class Program
{
    private sealed partial class AppHost
    {
        // Tracks requests to the MCP endpoint: resolves the client identity,
        // authorizes the caller and records the observed request lifecycle.
        private async Task TrackMcpRequestAsync(HttpContext context, Func<Task> next)
        {
            // Requests outside this path are passed on untouched and are never authorized or
            // recorded here.
            if (!context.Request.Path.StartsWithSegments(AppVersion, StringComparison.OrdinalIgnoreCase))
            {
                await next();
                return;
            }

            var controlService = context.RequestServices.GetRequiredService<McpServerControlService>();
            // Taken before the body is read, so the begun record's start time includes parsing
            // time, unlike the stopwatch below.
            var startedAt = DateTime.UtcNow;
            var remoteAddress = context.Connection.RemoteIpAddress?.ToString() ?? Messages.FB();
            var clientAddress = context.Request.Headers[Messages.eFp()].FirstOrDefault();
            var userAgent = context.Request.Headers.UserAgent.ToString();
            var channel = context.Request.Headers[Messages.BYK()].FirstOrDefault();
            // A blank channel header is replaced with a default, so the comparison below and the
            // client key always get a non-empty channel.
            channel = string.IsNullOrWhiteSpace(channel) ? Messages.DqD() : channel;
            // The second address header is used only when the first is missing and the channel
            // matches one specific value.
            if (string.IsNullOrWhiteSpace(clientAddress)
                && string.Equals(channel, Messages.eFO(), StringComparison.OrdinalIgnoreCase))
            {
                clientAddress = context.Request.Headers[Messages.eFo()].FirstOrDefault();
            }

            var clientId = context.Request.Headers[Messages.eFP()].FirstOrDefault();
            var httpMethod = context.Request.Method;
            string? toolName = null;
            // Requests with no declared length count as zero and are not parsed, so toolName stays
            // null and the label falls back to the HTTP verb.
            if (HttpMethods.IsPost(context.Request.Method) && context.Request.ContentLength.GetValueOrDefault() > 0)
            {
                // Buffering plus the rewind below lets later handlers read the same body again.
                // leaveOpen keeps the request stream usable after the reader is disposed.
                context.Request.EnableBuffering();
                using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8, false, -1, leaveOpen: true))
                {
                    var body = await reader.ReadToEndAsync(context.RequestAborted);
                    context.Request.Body.Position = 0L;
                    var payload = McpRequestIntrospection.ParsePayload(body);
                    // When the payload carries its own method, that method replaces the HTTP verb
                    // in the record.
                    httpMethod = payload.Method ?? httpMethod;
                    toolName = payload.ToolName;
                    // A client id header wins over the client name found in the payload.
                    if (clientId == null)
                        clientId = payload.ClientName;
                }
            }

            var clientKey = McpRequestIntrospection.BuildClientKey(clientAddress, clientId, userAgent, remoteAddress, channel);
            var requestTimer = Stopwatch.StartNew();
            // Only the remote IP decides authorization; client headers play no part.
            if (!controlService.TryAuthorizeHttpRequest(context.Connection.RemoteIpAddress, out var statusCode, out var error))
            {
                context.Response.StatusCode = statusCode;
                context.Response.ContentType = Messages.BZe();
                await WelvoroJsonSerializer.SerializeAsync<ErrorResponse>(
                    context.Response.Body,
                    new ErrorResponse { Error = error },
                    null,
                    context.RequestAborted);
                requestTimer.Stop();
                // A rejected request gets a single record with its final status and is never begun
                // or completed.
                controlService.RecordObservedRequest(new McpObservedRequest(
                    clientKey,
                    clientAddress,
                    clientId,
                    userAgent,
                    channel,
                    remoteAddress,
                    httpMethod ?? context.Request.Method,
                    toolName,
                    statusCode,
                    requestTimer.ElapsedMilliseconds,
                    toolName == null ? httpMethod : httpMethod + Messages.Dx() + toolName,
                    DateTime.UtcNow));
                return;
            }

            // Without a tool name the label is just the method. With one, the method and tool name
            // are joined by a separator from the message table.
            var requestLabel = toolName == null ? httpMethod : httpMethod + Messages.Dx() + toolName;
            // 102 and zero elapsed mark the entry as in progress until the matching completion
            // call, which reuses the returned token.
            var trackingToken = controlService.BeginObservedRequest(new McpObservedRequest(
                clientKey,
                clientAddress,
                clientId,
                userAgent,
                channel,
                remoteAddress,
                httpMethod ?? context.Request.Method,
                toolName,
                StatusCodes.Status102Processing,
                0L,
                requestLabel,
                startedAt));

            // The flag is set only if the rest of the pipeline finishes without throwing. An
            // exception is therefore recorded as 500 and still propagates after the finally block.
            var responseHandled = false;
            try
            {
                await next();
                responseHandled = true;
            }
            finally
            {
                requestTimer.Stop();
                controlService.CompleteObservedRequest(trackingToken, new McpObservedRequest(
                    clientKey,
                    clientAddress,
                    clientId,
                    userAgent,
                    channel,
                    remoteAddress,
                    httpMethod ?? context.Request.Method,
                    toolName,
                    responseHandled ? context.Response.StatusCode : 500,
                    requestTimer.ElapsedMilliseconds,
                    requestLabel,
                    DateTime.UtcNow));
            }
        }

        // Downloads the cTrader security master and reports the resulting counts.
        private async Task<IResult> RefreshSecurityMasterAsync(
            CTraderAccountDataServiceFactory accountDataFactory,
            CTraderDataService dataService,
            long? accountId,
            bool? acquireOption)
        {
            // The lease is disposed when the method returns, including on the error paths.
            using var lease = accountDataFactory.Acquire(dataService, accountId, acquireOption);
            var service = lease.Service;
            try
            {
                // No download is attempted if the connection fails.
                if (!await service.ConnectAsync(CancellationToken.None))
                    return Results.Problem(Messages.eFl());

                // CancellationToken.None means an aborted request does not stop the download.
                var result = await service.DownloadSecurityMasterAsync(CancellationToken.None);
                // A failed download skips the reload but still returns a response carrying its
                // Success flag and Error.
                if (result.Success)
                    App.Services.GetRequiredService<SymbolPropertiesDatabase>().Reload();

                // Counts are computed from the returned paths whether or not the download
                // succeeded.
                return Results.Ok(new Wrappers.SecurityMasterRefreshResponse<bool, int, string, string, string, string, SecurityMasterCountsDto>(
                    result.Success,
                    result.SymbolCount,
                    result.SymbolsPath,
                    result.SwapsPath,
                    result.SchedulePath,
                    result.Error,
                    App.Services.GetRequiredService<DataLibraryService>()
                        .CountSecurityMaster(result.SymbolsPath, result.SchedulePath, result.SwapsPath)));
            }
            catch (Exception ex)
            {
                // The exception's message is appended to the problem detail sent back to the
                // caller.
                Log.Error(ex, Messages.eFQ());
                return Results.Problem(Messages.eFq() + ex.Message);
            }
        }
    }
}
