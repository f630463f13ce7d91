/*
 * Hosts both manager route sets on a real loopback listener and posts to every guarded route with
 * different Origin and shared-secret headers. Each reply is reduced to its status and the
 * errorCode from its JSON body. The assertions pin the order of the checks: the origin is checked
 * first, then the secret, and only a caller who passes both reaches a lane, which reports itself
 * unavailable.
 */
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using WELVORO.BrokerManager.Services;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using Xunit;

namespace WELVORO.Tests.Manager;

/// <summary>
/// The Rithmic and CQG manager routes as the manager maps them: a foreign browser origin is refused
/// first, then a missing or wrong shared secret, and an admitted caller is told the lane is not
/// available.
/// </summary>
public class ManagerEndpointTests
{
    [Fact]
    public async Task RithmicAndCqgRoutesCheckOriginThenSecretThenReportTheLaneUnavailable()
    {
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the operating system pick a free port, and the chosen address is read back
        // from app.Urls once the host has started.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        await using var app = builder.Build();
        // The configured secret has spaces around it, yet a header carrying the bare word is
        // admitted below, so that padding does not block a match.
        RithmicManagerEndpoints.MapRithmicManagerEndpoints(app, new RithmicApiConfiguration(), Path.GetTempPath(), " secret ");
        CqgManagerEndpoints.MapCqgManagerEndpoints(app, new CqgApiConfiguration(), Path.GetTempPath(), " secret ");
        // app.Urls holds the bound address only after StartAsync, which is why the client is built
        // after this line.
        await app.StartAsync();
        using var http = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };

        async Task<(HttpStatusCode Status, string? Code)> PostAsync(string path, string? origin, string? secret)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, path);
            if (origin is not null)
                request.Headers.Add("Origin", origin);
            if (secret is not null)
                request.Headers.Add(LiveBrokerProtocol.SharedSecretHeader, secret);
            using var response = await http.SendAsync(request);
            // The code comes from the errorCode property of the response body, so each route
            // tested here must answer with a JSON body.
            return (response.StatusCode, (string?)JsonNode.Parse(await response.Content.ReadAsStringAsync())?["errorCode"]);
        }

        foreach (var path in new[] { "/connect", "/submit", "/cancel", "/disconnect" })
        {
            // This foreign origin is refused even with the right secret, which shows the origin
            // check runs before the secret check.
            Assert.Equal((HttpStatusCode.Forbidden, "local_browser_origin_forbidden"), await PostAsync(path, "https://example.com", "secret"));
            // A request with no Origin header passes the origin check, so here it is the wrong
            // secret that fails.
            Assert.Equal((HttpStatusCode.Unauthorized, "license_required"), await PostAsync(path, null, "wrong"));
            // A localhost origin with the right secret clears both checks and reaches the lane.
            Assert.Equal((HttpStatusCode.ServiceUnavailable, RithmicManagerEndpoints.SystemsUnavailableErrorCode), await PostAsync(path, "http://localhost:3000", "secret"));
        }

        // The CQG routes use their own error codes; the literal origin null, which browsers send
        // for opaque origins, is refused.
        Assert.Equal((HttpStatusCode.Forbidden, "cqg_origin_forbidden"), await PostAsync("/api/cqg/validate", "null", "secret"));
        // A request with no secret header at all fails authentication.
        Assert.Equal((HttpStatusCode.Unauthorized, "cqg_auth_failed"), await PostAsync("/api/cqg/authorize/start", null, null));
        Assert.Equal((HttpStatusCode.ServiceUnavailable, "cqg_temporarily_unavailable"), await PostAsync("/api/cqg/authorize/complete", null, "secret"));
    }
}
