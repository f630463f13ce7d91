/*
 * Forwards live portfolio, audit strategy and session reads from the MCP tools to the shared
 * _service in-process. Each method makes one awaited service call with ConfigureAwait(false) and
 * keeps no state, so calls need no set order. A null result from the service becomes a
 * KeyNotFoundException, so these reads return a response or throw.
 */
using WELVORO.Api.Models;

namespace WELVORO.Api.Mcp;

/// <summary>
/// Adapter used by the MCP tools to drive the existing WELVORO services in-process.
/// </summary>
public sealed partial class InProcessWelvoroMcpFacade : IWelvoroMcpFacade
{
    // ── Portfolios ────────────────────────────────────────────────────────────

    public async Task<LivePortfolioStatusResponse> GetPortfolioStatusAsync(string portfolioId, CancellationToken ct)
    {
        // A null status means the service found no live portfolio for this id.
        var status = await _service.GetPortfolioStatusAsync(portfolioId, default).ConfigureAwait(false);
        return status ?? throw new KeyNotFoundException($"No live portfolio found for {portfolioId}.");
    }

    /// <summary>
    /// Unlike the other reads, this has no null check: it takes Bars straight from the run result,
    /// with barLimit passed through unchanged.
    /// </summary>
    public async Task<IReadOnlyList<BarDto>> GetAuditStrategyBarsAsync(string strategyId, int barLimit, CancellationToken ct)
        => (await _service.GetAuditStrategyRunBarsAsync(strategyId, barLimit, default).ConfigureAwait(false)).Bars;

    public async Task<BrokerHistoryResponse> GetBrokerHistoryAsync(string sessionId, DateTime? fromTime, DateTime? toTime, int pageSize, CancellationToken ct)
    {
        // fromTime and toTime may each be null, and they go to the service as given, along with
        // pageSize, which is not range-checked here.
        var history = await _service.GetSessionBrokerHistoryAsync(sessionId, fromTime, toTime, pageSize, default, false).ConfigureAwait(false);
        return history ?? throw new KeyNotFoundException($"No portfolio found for {sessionId}.");
    }

    // ── Legacy sessions ──────────────────────────────────────────────────────

    public async Task<LiveSessionStatusResponse> GetSessionStatusAsync(string sessionId, CancellationToken ct)
    {
        var status = await _service.GetSessionStatusAsync(sessionId, default).ConfigureAwait(false);
        return status ?? throw new KeyNotFoundException($"No portfolio found for {sessionId}.");
    }

    public async Task<LiveSessionSnapshotResponse> GetSessionSnapshotAsync(string sessionId, CancellationToken ct)
    {
        var snapshot = await _service.GetSessionSnapshotAsync(sessionId, default, true, null).ConfigureAwait(false);
        return snapshot ?? throw new KeyNotFoundException($"No portfolio found for {sessionId}.");
    }

    public async Task<LiveSessionChartBarsResponse> GetSessionChartBarsAsync(string sessionId, DateTime? fromTime, int barCount, CancellationToken ct)
    {
        // barCount is forwarded without validation, so any limit on it is up to the service.
        var bars = await _service.GetSessionChartBarsAsync(sessionId, fromTime, barCount, default, null).ConfigureAwait(false);
        return bars ?? throw new KeyNotFoundException($"No portfolio found for {sessionId}.");
    }
}
