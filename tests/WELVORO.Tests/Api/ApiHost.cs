using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Connections;
using WELVORO.Api.Mcp;
using Xunit;

namespace WELVORO.Tests.Api;

/// <summary>The API started in-process through its own start, on a free loopback port, over a data folder of its own.</summary>
public sealed class ApiHost : IAsyncDisposable
{
    public string DataFolder { get; } = Directory.CreateTempSubdirectory("api-data-").FullName;
    public WebApplication App { get; private set; } = null!;
    public HttpClient Http { get; private set; } = null!;
    public Uri BaseUrl { get; private set; } = null!;

    public static async Task<ApiHost> StartAsync(params string[] args)
    {
        var host = new ApiHost();
        var createApp = typeof(McpServerControlService).Assembly.GetType("Program")!
            .GetMethod("CreateApp", BindingFlags.NonPublic | BindingFlags.Static)!;
        for (var attempt = 1; ; attempt++)
        {
            var port = FreePort();
            host.BaseUrl = new Uri($"http://127.0.0.1:{port}");
            host.App = (WebApplication)createApp.Invoke(null, [args.Concat(["--contentRoot=" + ShippedFolder(), "--Api:HttpPort=" + port, "--DataFolder=" + host.DataFolder]).ToArray()])!;
            try
            {
                await host.App.StartAsync();
                break;
            }
            // A test running beside this one can take the free port before it is bound: choose another.
            catch (IOException e) when (e.InnerException is AddressInUseException && attempt < 5)
            {
                await host.App.DisposeAsync();
            }
        }
        host.Http = new HttpClient { BaseAddress = host.BaseUrl };
        return host;
    }

    // The manager's settings file lands in the same test output folder, so the API's is read where it ships.
    private static string ShippedFolder()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "WELVORO.slnx"))) folder = folder.Parent!;
        return Path.Combine(folder.FullName, "WELVORO.Api");
    }

    private static int FreePort()
    {
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
        Directory.Delete(DataFolder, recursive: true);
    }
}

/// <summary>Tests that set the process's connection-file variable run alone, after the parallel ones.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ProcessEnvironmentCollection
{
    public const string Name = "process environment";
}
