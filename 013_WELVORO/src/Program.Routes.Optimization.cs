using WELVORO.Api.Endpoints;

public partial class Program
{
    /// <summary>
    /// The optimization research routes: a stored run's surface and candidate commands, a portfolio
    /// run's frontier; a portfolio run's removal, a candidate's live routes, live export and score
    /// decomposition; a cTrader portfolio run's status (the path its start answers with); the walk-forward
    /// batch start and status.
    /// </summary>
    static partial void MapOptimizationHandlers(WebApplication app)
    {
        app.MapOptimizationResearchEndpoints();
        app.MapPortfolioOptimizationV2Endpoints();
        app.MapGet("/api/portfolio-ctrader-optimization/{jobId}", GetPortfolioCTraderOptimizationStatusAsync);
        app.MapWalkForwardBatchEndpoints();
    }
}
