/*
 * Checks the stdio proxy's start-up. StdioHostOptions.Parse must accept only a loopback server URL
 * without a path, or a connection file in its place, and BearerTokenFile must read an owner-only
 * token file. Program.Main, invoked by reflection against a local HttpListener, must fetch
 * /api/mcp/status first and then POST to the httpPath it returns, sending the bearer token both
 * times.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using WELVORO.Core.Security;
using Xunit;

namespace WELVORO.Tests.Stdio;

public sealed class StdioProxyStartTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("stdio-proxy-").FullName;
    /// <summary>
    /// Long enough to pass the token file's length check, unlike the four-character token below.
    /// </summary>
    private const string Token = "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA";

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Theory]
    [InlineData("--server-url", "http://example.com")]
    [InlineData("--server-url", "https://example.com")]
    [InlineData("--server-url", "http://127.0.0.1:5100/api")]
    public void Parse_refuses_servers_the_proxy_must_not_reach(string name, string value)
    {
        // Remote hosts are refused on both schemes, and a loopback URL is refused too when it
        // carries a path.
        Assert.Throws<InvalidOperationException>(() => StdioHostOptions.Parse(new[] { name, value }));
    }

    [Fact]
    public void Parse_takes_url_and_token_from_a_connection_file_and_refuses_it_beside_a_server_url()
    {
        var path = Path.Combine(_folder, LocalApiConnectionFile.FileName);
        LocalApiConnectionFile.Write(path, new LocalApiConnection(new Uri("http://127.0.0.1:5123"), Token, 7));

        var options = StdioHostOptions.Parse(new[] { "--connection-file", path });

        Assert.Equal(new Uri("http://127.0.0.1:5123"), options.ServerUrl);
        Assert.Equal(Token, options.Token);
        // A connection file and an explicit server URL together are refused rather than one
        // overriding the other.
        Assert.Throws<InvalidOperationException>(() =>
            StdioHostOptions.Parse(new[] { "--connection-file", path, "--server-url", "http://127.0.0.1:5100" }));
    }

    [Fact]
    public void BearerTokenFile_drops_one_line_end_and_refuses_short_or_shared_files()
    {
        var path = WriteOwnerOnly("token", Token + "\n");
        Assert.Equal(Token, BearerTokenFile.Read(path, "--token-file"));

        var shortToken = WriteOwnerOnly("short", "AAAA\n");
        Assert.Throws<InvalidOperationException>(() => BearerTokenFile.Read(shortToken, "--token-file"));

        // Adding read permission for others makes the same valid file unacceptable;
        // SetUnixFileMode is not supported on Windows, so these file tests need a Unix system.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.OtherRead);
        Assert.Throws<InvalidOperationException>(() => BearerTokenFile.Read(path, "--token-file"));
    }

    [Fact]
    public async Task Start_reads_the_status_then_opens_mcp_at_its_path_with_the_bearer_token()
    {
        var port = FreePort();
        var seen = new List<string>();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The listener answers exactly two requests and records each one's method, path and
        // Authorization header. The status path gets 200 with httpPath /mcp, and anything else
        // gets 503.
        var server = Task.Run(async () =>
        {
            for (var i = 0; i < 2; i++)
            {
                var context = await listener.GetContextAsync();
                lock (seen) seen.Add($"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath} {context.Request.Headers["Authorization"]}");
                var body = context.Request.Url.AbsolutePath == "/api/mcp/status" ? "{\"httpPath\":\"/mcp\"}" : "{}";
                context.Response.StatusCode = context.Request.Url.AbsolutePath == "/api/mcp/status" ? 200 : 503;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        });

        var tokenFile = WriteOwnerOnly("token", Token + "\n");
        // Main is found by reflection as a non-public static method of the Program type and is
        // invoked with the server URL and the token file.
        var main = typeof(StdioHostOptions).Assembly.GetType("Program")!.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        var run = (Task)main.Invoke(null, new object[] { new[] { "--server-url", $"http://127.0.0.1:{port}", "--token-file", tokenFile } })!;

        // The run is expected to fail, since the MCP endpoint answers 503.
        await Assert.ThrowsAnyAsync<Exception>(() => run);
        // Waiting for the listener loop ensures both requests were recorded before seen is read.
        await server.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal($"GET /api/mcp/status Bearer {Token}", seen[0]);
        Assert.Equal($"POST /mcp Bearer {Token}", seen[1]);
    }

    private string WriteOwnerOnly(string name, string text)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllText(path, text);
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return path;
    }

    /// <summary>
    /// Binding port 0 lets the OS choose a free loopback port, which is released when the listener
    /// is disposed and then taken by HttpListener.
    /// </summary>
    private static int FreePort()
    {
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }
}
