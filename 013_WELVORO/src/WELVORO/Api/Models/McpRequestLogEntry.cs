namespace WELVORO.Api.Models;

/// <summary>One MCP request in the tracker's recent-request log.</summary>
public sealed record McpRequestLogEntry(
    string ClientKey,
    string? Method,
    string? ToolName,
    int StatusCode,
    long DurationMs,
    DateTime TimestampUtc);
