using WELVORO.Screener.Models;

namespace WELVORO.Api.Models;

/// <summary>Full state of one screener session: its run status, rows, cells, sparklines and passing rows.</summary>
public sealed record ScreenerSnapshotWsMessage
{
    public string Type { get; init; } = "screener_snapshot";
    public required string ScreenerId { get; init; }
    public required string Status { get; init; }
    public string? Error { get; init; }
    public List<ScreenerRowRuntime> Rows { get; init; } = [];
    public List<ScreenerCellValue> Cells { get; init; } = [];
    public List<ScreenerSparklineSnapshot> Sparklines { get; init; } = [];
    public List<string> PassingRowIds { get; init; } = [];
}
