/*
 * Runs a local MCP server over stdin/stdout that forwards tool listing and tool calls to a remote
 * MCP server reached over streamable HTTP. Startup runs in a fixed order: parse the options, build
 * an HttpClient with identifying headers and an optional bearer token, ask the server's status
 * endpoint for its MCP path, and connect the remote client. Only after that is the stdio host
 * built, because its handlers capture the connected remote client.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Linq;
using WELVORO.Core.Security;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Client;
using ModelContextProtocol.Server;

/// <summary>
/// Parse sets either Token (from a connection file) or TokenFilePath (from arguments or the
/// environment), never both.
/// </summary>
internal sealed class StdioHostOptions
{
    public required Uri ServerUrl { get; init; }
    public string? TokenFilePath { get; init; }
    public string? Token { get; init; }

    public static StdioHostOptions Parse(string[] args)
    {
        // The flag is matched case-insensitively and replaces both --connection-file and the
        // environment variable.
        var customer = args.Any(a => string.Equals(a, "--customer", StringComparison.OrdinalIgnoreCase));
        var connectionFile = customer
            ? LocalApiConnectionFile.DefaultCustomerPath()
            : (GetArgumentValue(args, "--connection-file") ??
              Environment.GetEnvironmentVariable("WELVORO_API_CONNECTION_FILE"));
        if (!string.IsNullOrWhiteSpace(connectionFile))
        {
            // Mixing the two sources is rejected only when a connection file was actually chosen.
            if (GetArgumentValue(args, "--server-url") is not null ||
                GetArgumentValue(args, "--token-file") is not null)
            {
                throw new InvalidOperationException("Use either --connection-file/--customer or --server-url/--token-file, not both.");
            }
            // The existence check covers only the default customer path; an explicitly given file
            // is left to Read.
            if (customer && !File.Exists(connectionFile))
            {
                throw new InvalidOperationException($"SynoVik local API connection file was not found at '{connectionFile}'. Start SynoVik and enable Companion Access in MCP Server settings.");
            }
            var connection = LocalApiConnectionFile.Read(connectionFile);
            return new StdioHostOptions
            {
                ServerUrl = connection.Url,
                Token = connection.Token
            };
        }

        // Resolution order is the argument, then the environment variable, then a loopback
        // default.
        var rawServerUrl = GetArgumentValue(args, "--server-url") ??
                           Environment.GetEnvironmentVariable("WELVORO_MCP_SERVER_URL") ??
                           "http://127.0.0.1:5100";
        if (!Uri.TryCreate(rawServerUrl, UriKind.Absolute, out var serverUrl) ||
            serverUrl.Scheme is not ("http" or "https") ||
            string.IsNullOrWhiteSpace(serverUrl.Host) ||
            !string.IsNullOrEmpty(serverUrl.UserInfo) ||
            !string.IsNullOrEmpty(serverUrl.Query) ||
            !string.IsNullOrEmpty(serverUrl.Fragment) ||
            serverUrl.AbsolutePath is not ("" or "/"))
        {
            throw new InvalidOperationException($"Invalid --server-url value '{rawServerUrl}'.");
        }

        if (serverUrl.Scheme == Uri.UriSchemeHttp && !serverUrl.IsLoopback)
        {
            throw new InvalidOperationException("Invalid --server-url value '" + rawServerUrl + "'.");
        }

        var tokenFile = GetArgumentValue(args, "--token-file") ??
                        Environment.GetEnvironmentVariable("WELVORO_API_TOKEN_FILE");
        // An https server requires a token file, while a loopback http server may run without any
        // token.
        if (serverUrl.Scheme == Uri.UriSchemeHttps && string.IsNullOrWhiteSpace(tokenFile))
        {
            throw new InvalidOperationException("HTTPS SynoVik MCP servers require --token-file or WELVORO_API_TOKEN_FILE.");
        }

        var normalizedServerUrl = new UriBuilder(serverUrl)
        {
            Path = string.Empty,
            Query = string.Empty,
            Fragment = string.Empty
        }.Uri;

        return new StdioHostOptions
        {
            ServerUrl = normalizedServerUrl,
            TokenFilePath = string.IsNullOrWhiteSpace(tokenFile) ? null : tokenFile
        };
    }

    /// <summary>
    /// Returns the value after the first case-insensitive match, or null if the flag is absent, and
    /// throws if the flag is the last argument. The value itself is not checked, so "--server-url
    /// --token-file" yields "--token-file".
    /// </summary>
    private static string? GetArgumentValue(string[] args, string argumentName)
    {
        for (var i = 0; i < args.Length; i++)
        {
            if (!string.Equals(args[i], argumentName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (i + 1 >= args.Length)
            {
                throw new InvalidOperationException($"Missing value for {argumentName}.");
            }
            return args[i + 1];
        }
        return null;
    }
}

public class Program
{
    private static async Task Main(string[] args)
    {
        var options = StdioHostOptions.Parse(args);
        // A 32-character hex id without hyphens, sent on every request from this process.
        var proxySessionId = Guid.NewGuid().ToString("N");

        // Only --customer is removed; every other argument also reaches the host's configuration.
        var builder = Host.CreateApplicationBuilder(args.Where(a => !string.Equals(a, "--customer", StringComparison.OrdinalIgnoreCase)).ToArray());
        builder.Logging.AddConsole(consoleOptions =>
        {
            // A Trace threshold routes all console logging to stderr, leaving stdout to the stdio
            // protocol stream.
            consoleOptions.LogToStandardErrorThreshold = LogLevel.Trace;
        });

        // With auto-redirect disabled, a redirect comes back as a 3xx response instead of being
        // followed. The infinite timeout keeps long streamed responses open.
        using var http = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false
        })
        {
            BaseAddress = options.ServerUrl,
            Timeout = Timeout.InfiniteTimeSpan
        };
        http.DefaultRequestHeaders.Add("x-welvoro-mcp-transport", "stdio-proxy");
        http.DefaultRequestHeaders.Add("x-welvoro-mcp-client", "WELVORO.Mcp.Stdio");
        http.DefaultRequestHeaders.Add("x-welvoro-mcp-session-id", proxySessionId);
        http.DefaultRequestHeaders.Add("x-mcp-client-name", "WELVORO.Mcp.Stdio");
        http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("WELVORO.Mcp.Stdio", "1.0"));
        // A connection-file token takes precedence. A token file is read once, at startup. If
        // there is neither, no Authorization header is sent.
        if (options.Token is not null)
        {
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", options.Token);
        }
        else if (options.TokenFilePath is not null)
        {
            var tokenValue = BearerTokenFile.Read(options.TokenFilePath, "SynoVik MCP token file");
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokenValue);
        }

        // This is the first request, so an unreachable server or a missing "httpPath" property
        // fails startup here.
        var statusElement = await http.GetFromJsonAsync<JsonElement>("/api/mcp/status");
        var httpPath = statusElement.GetProperty("httpPath").GetString();
        // The path must be rooted. A leading "//" is rejected because resolving it against the
        // base would name a different host.
        if (string.IsNullOrEmpty(httpPath) ||
            !httpPath.StartsWith('/') ||
            httpPath.StartsWith("//") ||
            httpPath.Contains('?') ||
            httpPath.Contains('#') ||
            httpPath.Contains('\\'))
        {
            throw new InvalidOperationException("The SynoVik server returned an invalid MCP path.");
        }

        var transport = new HttpClientTransport(new HttpClientTransportOptions
        {
            Endpoint = new Uri(options.ServerUrl, httpPath),
            TransportMode = HttpTransportMode.StreamableHttp,
            Name = "WELVORO.Mcp.Stdio"
        }, http);

        // The connection is disposed only when Main returns after the host stops.
        await using var remote = await McpClient.CreateAsync(transport);

        builder.Services.AddMcpServer(o =>
        {
            // ToString(3) gives three components, such as "1.2.3".
            o.ServerInfo = new ModelContextProtocol.Protocol.Implementation
            {
                Name = "SynoVik (stdio)",
                Version = typeof(StdioHostOptions).Assembly.GetName().Version?.ToString(3) ?? "1.0.0"
            };
        })
        .WithStdioServerTransport()
        .WithListToolsHandler((request, cancellationToken) =>
            remote.ListToolsAsync(request.Params ?? new ModelContextProtocol.Protocol.ListToolsRequestParams(), cancellationToken))
        .WithCallToolHandler((request, cancellationToken) =>
            remote.CallToolAsync(request.Params!, cancellationToken));

        // Blocks until the host shuts down.
        await builder.Build().RunAsync();
    }
}
