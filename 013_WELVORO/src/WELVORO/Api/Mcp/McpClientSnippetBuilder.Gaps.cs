/*
 * Builds MCP client connection details from configuration: the HTTP endpoint URL, whether the
 * listener is off this machine, and the stdio launcher path and its quoting.
 */
using System.Net;
using System.Text.Json;
using WELVORO.Core.Configuration;
using Validation;

namespace WELVORO.Api.Mcp;

public sealed partial class McpClientSnippetBuilder
{
    private readonly JsonSerializerOptions jsonOptions = new() { WriteIndented = true };

    public McpClientSnippetBuilder(WelvoroConfiguration configuration)
    {
        this.configuration = configuration;
        // A missing Mcp section counts as HTTP transport enabled.
        httpTransportEnabled = configuration.Mcp?.Enabled ?? true;
        installDirectory = AppContext.BaseDirectory;
        productInstallDirectory = AppContext.BaseDirectory;
    }

    /// <summary>The MCP endpoint's path, rooted, from the configuration's Mcp section.</summary>
    public string HttpPath => "/" + (configuration.Mcp?.HttpPath ?? "/mcp").Trim('/');

    public string ResolveHttpUrl(string? requestedBaseUrl) => ResolveBaseUrl(requestedBaseUrl) + HttpPath;

    /// <summary>The origin clients reach: the one the status request came in on, else the configured listener.</summary>
    private string ResolveBaseUrl(string? requestedBaseUrl)
    {
        if (!string.IsNullOrWhiteSpace(requestedBaseUrl))
            return requestedBaseUrl.TrimEnd('/');
        var api = configuration.Api ?? new ApiConfiguration();
        // Without a request origin the configured bind address and port are used, always over
        // plain http.
        return $"http://{api.BindAddress}:{api.HttpPort}";
    }

    private bool IsRemoteEndpoint()
    {
        var address = configuration.Api?.BindAddress;
        return !string.IsNullOrWhiteSpace(address) && !string.Equals(address, "localhost", StringComparison.OrdinalIgnoreCase) &&
               !(IPAddress.TryParse(address, out var parsed) && IPAddress.IsLoopback(parsed));
    }

    public string? ResolveStdioLauncherPath() => ResolveStdioLaunchPlan().Path;

    public bool IsStdioLauncherAvailable() => ResolveStdioLaunchPlan().IsAvailable;

    private static string? ResolveStdioProjectPath() =>
        FindRepositoryRoot() is { } root ? Path.Combine(root, "src", "WELVORO.Api", "WELVORO.Api.csproj") : null;

    /// <summary>
    /// Quotes only when needed: C:\Program Files\app becomes "C:\Program Files\app", and embedded
    /// quotes get a backslash.
    /// </summary>
    private static string Quote(string value) =>
        value.Any(char.IsWhiteSpace) || value.Contains('"') ? "\"" + value.Replace("\"", "\\\"") + "\"" : value;
}
