/*
 * Settings for a NinjaTrader import: the required export and data paths, a provider label that
 * defaults to NinjaTrader, and optional flags, a depth limit and a progress sink.
 */
namespace WELVORO.Data.OrderFlow.Import;

public sealed record NinjaTraderImportOptions
{
    public required string ExportPath { get; init; }
    public required string DataFolder { get; init; }
    public string Provider { get; init; } = "NinjaTrader";
    public bool DryRun { get; init; }
    public bool TickRuleFallback { get; init; }
    public int? DepthLevels { get; init; }
    public IProgress<NinjaTraderImportProgress>? Progress { get; init; }
}
