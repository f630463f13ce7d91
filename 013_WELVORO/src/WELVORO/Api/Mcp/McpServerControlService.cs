/*
 * Builds the MCP server status report by combining the runtime settings, the tool catalog, the
 * client connection snippets, and the tracker's client, request and hourly activity data.
 */
using WELVORO.Core.Configuration;
using WELVORO.Api.Models;
using System;
using System.Linq;

namespace WELVORO.Api.Mcp;

public sealed partial class McpServerControlService
{
    private readonly McpServerSettingsStore settingsStore;
    private readonly McpConnectionTracker connectionTracker;
    private readonly McpToolCatalog toolCatalog;
    private readonly McpClientSnippetBuilder snippetBuilder;
    private readonly WelvoroConfiguration configuration;
    /// <summary>
    /// GetStatus copies this reference while holding syncRoot, then works on the copy outside the
    /// lock.
    /// </summary>
    private McpRuntimeSettings runtimeSettings;

    public McpServerStatusResponse GetStatus(string? requestedBaseUrl = null)
    {
        McpRuntimeSettings settings;
        
        lock (syncRoot)
            settings = runtimeSettings;

        var tools = toolCatalog.GetTools();
        var snippets = snippetBuilder.BuildSnippets(requestedBaseUrl);
        // The same timestamp is used for RetrievedAtUtc and as the reference time for hourly
        // activity, so the minute slots match the reported retrieval time.
        var retrievedAtUtc = DateTime.UtcNow;
        return new()
        {
            ServerName = string.IsNullOrWhiteSpace(configuration.Mcp.ServerName) ? Localization.Messages.ByA() : configuration.Mcp.ServerName,
            HttpPath = snippetBuilder.HttpPath,
            HttpUrl = snippetBuilder.ResolveHttpUrl(requestedBaseUrl),
            Settings = settings,
            RetrievedAtUtc = retrievedAtUtc,
            HourlyActivity = connectionTracker.GetHourlyActivity(retrievedAtUtc),
            StdioProjectPath = snippetBuilder.ResolveStdioLauncherPath(),
            StdioLauncherAvailable = snippetBuilder.IsStdioLauncherAvailable(),
            ActiveClientCount = connectionTracker.GetClients().Count,
            ToolCount = tools.Count,
            Clients = connectionTracker.GetClients().ToList(),
            RecentRequests = connectionTracker.GetRecentRequests().ToList(),
            ConnectionSnippets = snippets.ToList(),
            Tools = tools.ToList()
        };
    }
}
