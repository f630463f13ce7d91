namespace WELVORO.Api.Mcp;

/// <summary>
/// Value type, so each recorded request is copied. StatusCode, DurationMs and ObservedAt are always
/// present.
/// </summary>
public readonly record struct McpObservedRequest(
    string? RequestId,
    string? Transport,
    string? JsonRpcMethod,
    string? ToolName,
    string? Resource,
    string? ClientId,
    string? Scope,
    string? ErrorCode,
    int StatusCode,
    long DurationMs,
    string? Message,
    DateTime ObservedAt);
