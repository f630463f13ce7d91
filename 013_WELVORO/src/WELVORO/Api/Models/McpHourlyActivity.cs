namespace WELVORO.Api.Models;

/// <summary>MCP requests of the last hour, one slot a minute; slot 59 is the current minute.</summary>
public sealed class McpHourlyActivity
{
    public int[] PerMinute { get; set; } = new int[60];
    public bool[] ErrorMinutes { get; set; } = new bool[60];
    public int Count { get; set; }
    public int Errors { get; set; }
    public long? P50Ms { get; set; }
}
