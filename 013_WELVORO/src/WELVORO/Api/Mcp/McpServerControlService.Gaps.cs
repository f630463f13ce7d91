/*
 * Decides whether the MCP HTTP endpoint may serve a caller, using one runtime settings snapshot
 * loaded from the settings store at construction. It also forwards request observation to the
 * connection tracker.
 */
using System.Net;
using WELVORO.Core.Configuration;

namespace WELVORO.Api.Mcp;

public sealed partial class McpServerControlService
{
    /// <summary>
    /// Guards runtimeSettings; readers copy the reference under this lock and then work on the
    /// copy.
    /// </summary>
    private readonly object syncRoot = new();

    public McpServerControlService(
        McpServerSettingsStore settingsStore,
        McpConnectionTracker connectionTracker,
        McpToolCatalog toolCatalog,
        McpClientSnippetBuilder snippetBuilder,
        WelvoroConfiguration configuration)
    {
        this.settingsStore = settingsStore;
        this.connectionTracker = connectionTracker;
        this.toolCatalog = toolCatalog;
        this.snippetBuilder = snippetBuilder;
        this.configuration = configuration;
        runtimeSettings = settingsStore.Load();
    }

    /// <summary>
    /// Whether the MCP endpoint may serve a caller at this address: refused with 503 while the
    /// server is disabled, and with 403 for a caller off this machine while only loopback clients
    /// may call.
    /// </summary>
    public bool TryAuthorizeHttpRequest(IPAddress? remoteAddress, out int statusCode, out string error)
    {
        McpRuntimeSettings settings;
        // Copying once means the Enabled and RequireLoopback checks read the same settings object.
        lock (syncRoot)
            settings = runtimeSettings;

        // Checked first, so a disabled server answers 503 even to remote callers.
        if (!settings.Enabled)
        {
            (statusCode, error) = (503, "The MCP server is disabled.");
            return false;
        }

        if (settings.RequireLoopback && (remoteAddress is null || !IPAddress.IsLoopback(remoteAddress)))
        {
            (statusCode, error) = (403, "The MCP server accepts only clients on this machine.");
            return false;
        }

        (statusCode, error) = (200, string.Empty);
        return true;
    }

    /// <summary>
    /// Begin returns the token that Complete later takes for the same request, while Record logs a
    /// request in a single call without that pairing.
    /// </summary>
    public McpRequestTrackingToken BeginObservedRequest(McpObservedRequest request) => connectionTracker.Begin(request);

    public void CompleteObservedRequest(McpRequestTrackingToken token, McpObservedRequest request) => connectionTracker.Complete(token, request);

    public void RecordObservedRequest(McpObservedRequest request) => connectionTracker.Record(request);
}
