namespace WELVORO.Api.Mcp;

/// <summary>The MCP server settings in force: whether it serves and whether only loopback clients may call it.</summary>
public sealed record McpRuntimeSettings(bool Enabled, bool RequireLoopback);
