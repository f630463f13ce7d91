/*
 * Reports where the host stores its data as plain path strings. Every path defaults to empty
 * except ConfigFile, which can be null, and the MCP HTTP path, which defaults to /mcp.
 * DataFolderExists says separately whether the data folder is actually present.
 */
namespace WELVORO.Api.Models;

/// <summary>
/// Where this host keeps its data, results, logs, settings and plug-ins.
/// </summary>
public sealed record SystemPathsResponse
{
    public string DataFolder { get; init; } = "";
    public string ResultsFolder { get; init; } = "";
    public string LogFolder { get; init; } = "";
    public string SymbolPropertiesFile { get; init; } = "";
    public string LiveTradingFolder { get; init; } = "";
    public string MarketDepthSettingsFolder { get; init; } = "";
    public string TradingSettingsFile { get; init; } = "";
    public string? ConfigFile { get; init; }
    public string McpHttpPath { get; init; } = "/mcp";
    public List<string> PluginFolders { get; init; } = new();
    public bool DataFolderExists { get; init; }
}
