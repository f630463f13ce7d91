namespace WELVORO.Api.Mcp;

/// <summary>
/// Value type, so each recorded request is copied. StatusCode, DurationMs and TimestampUtc are always
/// present.
/// </summary>
public readonly record struct McpObservedRequest(
    string ClientKey,
    string? SessionId,
    string? ClientName,
    string? UserAgent,
    string? Transport,
    string? RemoteAddress,
    string? Method,
    string? ToolName,
    int StatusCode,
    long DurationMs,
    string? Label,
    DateTime TimestampUtc);
