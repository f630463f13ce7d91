namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService
{
    /// <summary>The live bar archives' repair jobs, as the repair queue's database holds them (the data coverage and repair status routes).</summary>
    public IReadOnlyList<MarketDataRepairJob> GetMarketDataRepairJobs() => LazyMarketDataRepair.Value.GetRecentJobs();
}
