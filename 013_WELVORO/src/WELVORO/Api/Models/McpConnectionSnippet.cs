namespace WELVORO.Api.Models;

/// <summary>A ready-made client configuration for connecting to the MCP server.</summary>
public sealed class McpConnectionSnippet
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Transport { get; set; } = string.Empty;
    public string Format { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public bool Supported { get; set; }
}
