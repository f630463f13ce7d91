/*
 * Checks BrokerManagerSecurityBoundary, the listener policy the manager builds from its settings.
 * The shipped appsettings.json is screened for alternate listener entries, bound, and must give a
 * loopback-only boundary with no TLS or bearer, plus host and origin checks. Wildcard binds,
 * non-local origins, undefined modes, an https port argument and a URLS entry each throw
 * InvalidOperationException. A loopback boundary with a token file is mounted on a real Kestrel
 * app through UseBrokerManagerSecurity, where only the exact bearer gets 200.
 */
using System.Net;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WELVORO.BrokerManager.Security;
using WELVORO.Core.Configuration;
using Xunit;

namespace WELVORO.Tests.Manager;

/// <summary>
/// The listener boundary that the manager's start builds from its settings before it listens.
/// </summary>
public class ManagerSecurityTests
{
    [Fact]
    public void TheShippedSettingsGiveALoopbackOnlyListener()
    {
        // With optional set to false, a missing file throws at Build instead of giving empty
        // settings.
        var settings = new ConfigurationBuilder()
            .AddJsonFile(ShippedSettings(), optional: false)
            .Build();
        // The raw settings are screened before the typed configuration is bound. The call returns
        // here, so the shipped file holds no alternate listener entry.
        BrokerManagerSecurityBoundary.RejectAlternateListenerConfiguration(settings, []);
        // The null-forgiving operators assume the file has a section that binds to
        // WelvoroConfiguration and a BrokerManager section.
        var configuration = settings.Get<WelvoroConfiguration>()!;

        using var boundary = BrokerManagerSecurityBoundary.Create(configuration.BrokerManager!);

        Assert.Equal(BrokerManagerListenerSecurityMode.LoopbackOnly, boundary.Mode);
        Assert.False(boundary.RequiresTls || boundary.RequiresBearer);
        // Hosts are matched with their port: both loopback spellings pass and an outside host does
        // not.
        Assert.True(boundary.IsHostAllowed(new HostString("127.0.0.1:5110")));
        Assert.True(boundary.IsHostAllowed(new HostString("localhost:5110")));
        Assert.False(boundary.IsHostAllowed(new HostString("example.com:5110")));
        Assert.True(boundary.IsOriginAllowed("http://localhost:3000"));
        Assert.False(boundary.IsOriginAllowed("https://example.com"));
    }

    // The API's settings file lands in the same test output folder, so the manager's is read where it ships.
    private static string ShippedSettings()
    {
        // This climbs from the test output folder to the folder that holds WELVORO.slnx. If no
        // such folder exists, Parent eventually returns null and the loop fails.
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "WELVORO.slnx"))) folder = folder.Parent!;
        return Path.Combine(folder.FullName, "WELVORO.Manager", "appsettings.json");
    }

    [Fact]
    public void UnsafeListenerSettingsStopTheStart()
    {
        // The configuration defaults: a wildcard bind and a mode the boundary does not know.
        Assert.Throws<InvalidOperationException>(() => BrokerManagerSecurityBoundary.Create(new BrokerManagerConfiguration()));
        // A loopback mode is refused when the bind address is the wildcard.
        Assert.Throws<InvalidOperationException>(() => BrokerManagerSecurityBoundary.Create(new BrokerManagerConfiguration
        {
            BindAddress = "0.0.0.0",
            Security = new BrokerManagerSecurityConfiguration { Mode = "LoopbackOnly" }
        }));
        // A loopback bind is still refused when an allowed origin points outside the machine.
        Assert.Throws<InvalidOperationException>(() => BrokerManagerSecurityBoundary.Create(new BrokerManagerConfiguration
        {
            BindAddress = "127.0.0.1",
            Security = new BrokerManagerSecurityConfiguration { Mode = "LoopbackOnly", AllowedOrigins = ["https://example.com"] }
        }));
        // The command-line arguments are checked even when the configuration is empty.
        Assert.Throws<InvalidOperationException>(() => BrokerManagerSecurityBoundary.RejectAlternateListenerConfiguration(
            new ConfigurationBuilder().Build(), ["--https:port=5443"]));
        // URLS:0 is an array-style entry; a wildcard address there is refused.
        Assert.Throws<InvalidOperationException>(() => BrokerManagerSecurityBoundary.RejectAlternateListenerConfiguration(
            new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["URLS:0"] = "http://0.0.0.0:80" }).Build(), []));
    }

    [Fact]
    public async Task ALoopbackListenerWithATokenFileAdmitsItsBearerOverPlainHttp()
    {
        // This exact text is written to the file and then sent as the bearer.
        const string token = "q2Xx1zY0b4mN8pR5tU7wV9aC3dE6fG1hJ2kL4nP6rS8";
        var tokenFile = Path.Combine(Directory.CreateTempSubdirectory("welvoro-manager-").FullName, "token");
        File.WriteAllText(tokenFile, token);
        // Outside Windows the file is narrowed to owner read and write.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(tokenFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        using var boundary = BrokerManagerSecurityBoundary.Create(new BrokerManagerConfiguration
        {
            BindAddress = "127.0.0.1",
            HttpPort = 5110,
            Security = new BrokerManagerSecurityConfiguration { Mode = "LoopbackOnly", AccessTokenFilePath = tokenFile }
        });
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets Kestrel pick a free port. app.Urls reports the bound address only after
        // StartAsync.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        builder.Services.AddCors();
        await using var app = builder.Build();
        app.UseBrokerManagerSecurity(boundary);
        app.MapGet("/api/broker-manager/metrics", () => "ok");
        await app.StartAsync();
        using var http = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };

        async Task<HttpStatusCode> GetAsync(string bearer)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "/api/broker-manager/metrics");
            // The Host header is set to the configured loopback port, not the port the client
            // actually reached.
            request.Headers.Host = "127.0.0.1:5110";
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            using var response = await http.SendAsync(request);
            return response.StatusCode;
        }

        Assert.Equal(HttpStatusCode.OK, await GetAsync(token));
        // Replacing the last character changes the token, so the request is rejected with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, await GetAsync(token[..^1] + "A"));
        // This cleanup runs only if the assertions above pass.
        Directory.Delete(Path.GetDirectoryName(tokenFile)!, recursive: true);
    }
}
