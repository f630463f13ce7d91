namespace WELVORO.Api.Mcp;

/// <summary>How a client launches the stdio MCP entry point: command, its leading arguments, the launched file and whether it exists.</summary>
public sealed record ServerLaunchInfo(string Command, IReadOnlyList<string> PrefixArgs, string? Path, bool IsAvailable);
