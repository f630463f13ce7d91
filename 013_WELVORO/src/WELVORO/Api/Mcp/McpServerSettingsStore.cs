using System.Text.Json;
using WELVORO.Core.Configuration;

namespace WELVORO.Api.Mcp;

/// <summary>
/// MCP server settings saved in <c>mcp-settings.json</c> in the data folder; without the file the
/// configuration's Mcp section applies.
/// </summary>
public sealed class McpServerSettingsStore(WelvoroConfiguration configuration)
{
    private string FilePath => Path.Combine(configuration.DataFolder!, "mcp-settings.json");

    public McpRuntimeSettings Load()
    {
        if (File.Exists(FilePath))
            return JsonSerializer.Deserialize<McpRuntimeSettings>(File.ReadAllText(FilePath))!;
        var mcp = configuration.Mcp ?? new McpConfiguration();
        return new McpRuntimeSettings(mcp.Enabled, mcp.RequireLoopback);
    }
}
