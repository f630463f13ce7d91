using System.Collections.Concurrent;
using WELVORO.Api.Models;
using WELVORO.Core.LiveBroker;

namespace WELVORO.Api.Services;

/// <summary>
/// The calls that the session display and fixed-margin handlers (WELVORO/Api/Program.cs), the
/// portfolio start (Program.Portfolio.cs) and the market-depth route (LiveMarketDepthEndpoints)
/// make. A session's bars, orders and trades belong to the run core, which is not in this build,
/// so a known session answers with its
/// status and empty lists.
/// </summary>
public sealed partial class LiveTradingService
{
    private readonly ConcurrentDictionary<string, LiveMarketDepthResponse> marketDepthSettings = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>What a session shows now; null for an unknown id.</summary>
    public async Task<LiveSessionSnapshotResponse?> GetSessionDisplaySnapshotAsync(
        string sessionId,
        CancellationToken cancellationToken,
        bool includeLogs = true,
        int? maxLogEntries = null)
    {
        var status = await GetSessionStatusAsync(sessionId, cancellationToken).ConfigureAwait(false);
        return status is null ? null : new LiveSessionSnapshotResponse { Session = status };
    }

    /// <summary>The newest bars of a session's chart, at most limit; null for an unknown id.</summary>
    public Task<LiveSessionChartBarsResponse?> GetSessionChartBarsPreviewAsync(string sessionId, int limit, CancellationToken cancellationToken)
        => GetSessionChartBarsAsync(sessionId, null, limit, cancellationToken, "preview");

    /// <summary>A page of a session's chart bars before the given time; null for an unknown id.</summary>
    public Task<LiveSessionChartBarsResponse?> GetSessionChartBarsAsync(
        string sessionId,
        DateTime? before,
        int limit,
        CancellationToken cancellationToken,
        string reason)
        => Task.FromResult(TryGetSession(sessionId, out _) ? new LiveSessionChartBarsResponse() : null);

    /// <summary>The session's broker orders and deals in the window, at most maxItems of each; null for an unknown id.</summary>
    public Task<BrokerHistoryResponse?> GetSessionBrokerHistoryAsync(
        string sessionId,
        DateTime? fromUtc,
        DateTime? toUtc,
        int maxItems,
        CancellationToken cancellationToken,
        bool skipBarIndexAlignment = false)
    {
        if (!TryGetSession(sessionId, out var session))
            return Task.FromResult<BrokerHistoryResponse?>(null);

        return Task.FromResult<BrokerHistoryResponse?>(new BrokerHistoryResponse
        {
            Scope = "session",
            ScopeId = session.Id,
            Symbol = session.Request?.Symbol,
            AccountId = session.Request?.AccountId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            FromUtc = fromUtc ?? session.StartedAt,
            ToUtc = toUtc ?? DateTime.UtcNow,
            Limit = maxItems,
        });
    }

    /// <summary>The estimate of an order of the given lots for a session; null for an unknown id.</summary>
    public Task<LiveOrderEstimateResponse> GetOrderEstimateAsync(string sessionId, decimal lots, CancellationToken cancellationToken)
    {
        if (!TryGetSession(sessionId, out var session))
            return Task.FromResult<LiveOrderEstimateResponse>(null!);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(lots);
        if (session.BrokerClient is null)
            throw new InvalidOperationException($"Live session {session.Id} has no broker connection to estimate an order with.");
        return Task.FromResult(new LiveOrderEstimateResponse());
    }

    /// <summary>The session's status after a fixed-margin update; null for an unknown id.</summary>
    public Task<LiveSessionStatusResponse?> UpdateSessionFixedMarginAsync(
        string sessionId,
        LiveFixedMarginUpdateRequest request,
        CancellationToken cancellationToken = default)
        // Like the fixed-risk update, the request carries no fields in this build.
        => GetSessionStatusAsync(sessionId, cancellationToken);

    /// <summary>
    /// Starts a portfolio as StartPortfolioAsync does, but a start that the sessions refuse comes
    /// back as a response that is not accepted, with the refusal, rather than as an exception.
    /// The release-recovery and confirmation conflicts are still thrown.
    /// </summary>
    public async Task<LivePortfolioStartResponse> StartPortfolioSessionAsync(
        LivePortfolioStartRequest request,
        CancellationToken cancellationToken,
        bool strategyAccessAlreadyVerified = false)
    {
        try
        {
            var started = await StartPortfolioAsync(request, cancellationToken).ConfigureAwait(false);
            return new LivePortfolioStartResponse { Id = started.Id, Status = started.Status, Portfolio = started.Portfolio, Accepted = true };
        }
        catch (InvalidOperationException ex) when (ex is not (LiveReleaseRecoveryBlocksStartException or LiveConfirmationChangedException))
        {
            var failed = portfolioRuns.Values.FirstOrDefault(run => ReferenceEquals(run.Request, request));
            var portfolio = failed is null ? null : ToPortfolioStatus(failed);
            return new LivePortfolioStartResponse
            {
                Id = failed?.Id ?? string.Empty,
                Status = portfolio?.Status ?? LivePortfolioStatus.Failed.ToString(),
                Portfolio = portfolio,
                Error = ex.Message,
            };
        }
    }

    /// <summary>
    /// Turns a session's market-depth view on or off; null for an unknown id. The levels must lie
    /// within the broker limit, and the session's broker client must offer a depth stream (and a
    /// market-by-order stream when that is asked for).
    /// </summary>
    public Task<LiveMarketDepthResponse?> SetSessionMarketDepthAsync(string sessionId, LiveMarketDepthRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!TryGetSession(sessionId, out var session))
            return Task.FromResult<LiveMarketDepthResponse?>(null);

        var levels = request.Levels ?? LiveMarketDepthService.DefaultLevels;
        if (levels < 1 || levels > LiveBrokerMarketDataLimits.MaximumDepthLevels)
            throw new ArgumentOutOfRangeException(nameof(request.Levels), levels, $"Levels must be between 1 and {LiveBrokerMarketDataLimits.MaximumDepthLevels}.");

        if (request.Enabled)
        {
            var client = session.BrokerClient ?? throw new InvalidOperationException($"Live session {session.Id} has no broker connection.");
            if (!LiveBrokerCapabilities.Supports<ILiveBrokerDepthStream>(client))
                throw new LiveMarketDepthNotSupportedException($"The broker of live session {session.Id} offers no market depth.");
            if (request.MarketByOrder && !LiveBrokerCapabilities.Supports<ILiveBrokerMarketByOrderStream>(client))
                throw new LiveMarketByOrderNotSupportedException($"The broker of live session {session.Id} offers no market-by-order book.");
        }

        var settings = new LiveMarketDepthResponse
        {
            SessionId = session.Id,
            Enabled = request.Enabled,
            Levels = levels,
            MarketByOrder = request.Enabled && request.MarketByOrder,
        };
        marketDepthSettings[session.Id] = settings;
        return Task.FromResult<LiveMarketDepthResponse?>(settings);
    }
}
