namespace WELVORO.Api.Models;

/// <summary>State of MCP companion access and of the connection file that the stdio proxy's --customer reads.</summary>
public sealed class McpCompanionAccessStatusResponse
{
    public bool CustomerMode { get; init; }
    public bool Enabled { get; init; }
    public string? ConnectionFilePath { get; init; }
    public bool ConnectionFilePublished { get; init; }
}
