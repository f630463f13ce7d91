namespace WELVORO.Api.Mcp;

/// <summary>Identifies an observed MCP request between its start and its completion.</summary>
public readonly record struct McpRequestTrackingToken(long Generation, long Sequence);
