/*
 * Checks the listener boundary that the manager builds before it listens. The settings file
 * shipped with the manager must pass the alternate-listener check and give a loopback-only
 * boundary that needs neither TLS nor a bearer token, admits local hosts and origins and refuses
 * foreign ones. Unsafe settings must throw InvalidOperationException instead: a wildcard bind, an
 * unknown mode, a foreign allowed origin in loopback mode, an HTTPS port given as an argument, or
 * a URLS entry in configuration.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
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
        var settings = new ConfigurationBuilder()
            .AddJsonFile(ShippedSettings(), optional: false)
            .Build();
        // The argument list is empty, so only keys in the shipped file itself could trip this
        // check.
        BrokerManagerSecurityBoundary.RejectAlternateListenerConfiguration(settings, []);
        var configuration = settings.Get<WelvoroConfiguration>()!;

        // The boundary is disposable, so the using statement ends it when the test ends.
        using var boundary = BrokerManagerSecurityBoundary.Create(configuration.BrokerManager!);

        Assert.Equal(BrokerManagerListenerSecurityMode.LoopbackOnly, boundary.Mode);
        Assert.False(boundary.RequiresTls || boundary.RequiresBearer);
        Assert.True(boundary.IsHostAllowed(new HostString("127.0.0.1:5110")));
        Assert.True(boundary.IsHostAllowed(new HostString("localhost:5110")));
        Assert.False(boundary.IsHostAllowed(new HostString("example.com:5110")));
        Assert.True(boundary.IsOriginAllowed("http://localhost:3000"));
        Assert.False(boundary.IsOriginAllowed("https://example.com"));
    }

    // The API's settings file lands in the same test output folder, so the manager's is read where it ships.
    private static string ShippedSettings()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "WELVORO.slnx"))) folder = folder.Parent!;
        return Path.Combine(folder.FullName, "WELVORO.Manager", "appsettings.json");
    }

    [Fact]
    public void UnsafeListenerSettingsStopTheStart()
    {
        // The configuration defaults: a wildcard bind and a mode the boundary does not know.
        Assert.Throws<InvalidOperationException>(() => BrokerManagerSecurityBoundary.Create(new BrokerManagerConfiguration()));
        // A loopback mode paired with a wildcard bind address is refused.
        Assert.Throws<InvalidOperationException>(() => BrokerManagerSecurityBoundary.Create(new BrokerManagerConfiguration
        {
            BindAddress = "0.0.0.0",
            Security = new BrokerManagerSecurityConfiguration { Mode = "LoopbackOnly" }
        }));
        Assert.Throws<InvalidOperationException>(() => BrokerManagerSecurityBoundary.Create(new BrokerManagerConfiguration
        {
            BindAddress = "127.0.0.1",
            Security = new BrokerManagerSecurityConfiguration { Mode = "LoopbackOnly", AllowedOrigins = ["https://example.com"] }
        }));
        // An HTTPS port passed as a command-line argument is enough on its own to stop the start.
        Assert.Throws<InvalidOperationException>(() => BrokerManagerSecurityBoundary.RejectAlternateListenerConfiguration(
            new ConfigurationBuilder().Build(), ["--https:port=5443"]));
        // An indexed URLS key in configuration also counts as an alternate listener.
        Assert.Throws<InvalidOperationException>(() => BrokerManagerSecurityBoundary.RejectAlternateListenerConfiguration(
            new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["URLS:0"] = "http://0.0.0.0:80" }).Build(), []));
    }
}
