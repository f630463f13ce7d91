/*
 * Two middleware steps for the app host. The first rejects a request with 403 when it carries a
 * certain header that is repeated, marks a device-access request, or fails the listener's
 * access-token check. The second records requests that carry the matching protocol header and a
 * request id with the MCP server control service. It opens an in-progress record before calling
 * next and completes it in a finally block with the final status and elapsed time.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using WELVORO.Api.Mcp;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

public partial class Program
{
    private sealed partial class AppHost
    {
        internal async Task AuthorizeAsync(HttpContext context, Func<Task> next)
        {
            if (context.Request.Headers.TryGetValue(Localization.Messages.CAR(), out var values))
            {
                // When the header is present, more than one value or either failed check ends the
                // request with 403 and never calls next. A request without the header goes through
                // unchecked.
                if (values.Count != 1 || DeviceAccessListener.IsDeviceAccessRequest(context) || !Listener.IsAccessToken(values[0]))
                {
                    // Setting the status and returning without calling next stops the pipeline
                    // here, so no later middleware or endpoint runs.
                    context.Response.StatusCode = 403;
                    return;
                }
            }

            await next();
        }

        internal async Task TrackRequestAsync(HttpContext context, Func<Task> next)
        {
            var protocolVersion = context.Request.Headers[Localization.Messages.BYK()].FirstOrDefault();
            // Only requests whose protocol header matches case-insensitively and whose path lies
            // outside AppVersion are tracked.
            if (!string.Equals(protocolVersion, Localization.Messages.eFO(), StringComparison.OrdinalIgnoreCase)
                || context.Request.Path.StartsWithSegments(AppVersion, StringComparison.OrdinalIgnoreCase))
            {
                await next();
                return;
            }

            // The request id is part of both the record and its label, so a request whose id
            // header is blank or missing is passed on untracked.
            var requestId = context.Request.Headers[Localization.Messages.ebA()].FirstOrDefault();
            if (string.IsNullOrWhiteSpace(requestId))
            {
                await next();
                return;
            }

            var controlService = context.RequestServices.GetRequiredService<McpServerControlService>();
            var startedAt = DateTime.UtcNow;
            // When the connection reports no remote address, a fixed text from the messages table
            // is recorded instead.
            var clientAddress = context.Connection.RemoteIpAddress?.ToString() ?? Localization.Messages.FB();
            var forwardedFor = context.Request.Headers[Localization.Messages.eFo()].FirstOrDefault();
            var userAgent = context.Request.Headers.UserAgent.ToString();
            var clientId = context.Request.Headers[Localization.Messages.eFP()].FirstOrDefault();
            var httpMethod = context.Request.Headers[Localization.Messages.eBz()].FirstOrDefault();
            // A non-blank method header overrides the request's own HTTP method in the record.
            httpMethod = string.IsNullOrWhiteSpace(httpMethod) ? context.Request.Method : httpMethod;
            // The begin and completion records carry the same key, label and request fields, and
            // only the status, elapsed time and timestamp differ.
            var clientKey = McpRequestIntrospection.BuildClientKey(forwardedFor, clientId, userAgent, clientAddress, protocolVersion);
            var requestTimer = Stopwatch.StartNew();
            // The label joins the method and the request id with a separator from the messages
            // table.
            var trackingLabel = httpMethod + Localization.Messages.Dx() + requestId;

            // Status 102 and 0 ms mark the request as still running until CompleteObservedRequest
            // replaces the record through the returned token.
            var trackingToken = controlService.BeginObservedRequest(new McpObservedRequest(
                clientKey,
                forwardedFor,
                clientId,
                userAgent,
                protocolVersion,
                clientAddress,
                httpMethod,
                requestId,
                102,
                0L,
                trackingLabel,
                startedAt));
            // This flag is set only when next returns normally. If next throws, the completion
            // records 500 whatever status the response already holds, and the exception still
            // propagates after the finally block.
            var responseHandled = false;

            try
            {
                await next();
                responseHandled = true;
            }
            finally
            {
                // The timer is stopped before its elapsed milliseconds are read, and the
                // completion timestamp is taken when the record is built.
                requestTimer.Stop();
                controlService.CompleteObservedRequest(trackingToken, new McpObservedRequest(
                    clientKey,
                    forwardedFor,
                    clientId,
                    userAgent,
                    protocolVersion,
                    clientAddress,
                    httpMethod,
                    requestId,
                    responseHandled ? context.Response.StatusCode : 500,
                    requestTimer.ElapsedMilliseconds,
                    trackingLabel,
                    DateTime.UtcNow));
            }
        }
    }
}
