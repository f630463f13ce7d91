using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using WELVORO.Algorithms;
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.Configuration;
using WELVORO.Core.Models;
using WELVORO.Core.Security;
using WELVORO.Core.LiveBroker;
using App.Conversion;

namespace WELVORO.Api.Services;

/// <summary>
/// The calls that the live handlers, the fleet, the MCP facade, the required-session runtime and
/// the notification executor make: the session and portfolio registry's operations. A session's
/// engine and algorithm loop are not in this build, so a start stops once the broker client is
/// made.
/// </summary>
public sealed partial class LiveTradingService
{
    /// <summary>Every session, oldest start first.</summary>
    public Task<IReadOnlyList<LiveSessionStatusResponse>> GetSessionsAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<LiveSessionStatusResponse> statuses = sessions.Values
            .OrderBy(session => session.StartedAt)
            .ThenBy(session => session.Id, StringComparer.Ordinal)
            .Select(ToStatusResponse)
            .ToList();
        return Task.FromResult(statuses);
    }

    /// <summary>The session's status; null for an unknown id.</summary>
    public Task<LiveSessionStatusResponse?> GetSessionAsync(string sessionId, CancellationToken cancellationToken = default)
        => GetSessionStatusAsync(sessionId, cancellationToken);

    /// <summary>The session's status; null for an unknown id.</summary>
    public Task<LiveSessionStatusResponse?> GetSessionStatusAsync(string sessionId, CancellationToken cancellationToken = default)
        => Task.FromResult(TryGetSession(sessionId, out var session) ? ToStatusResponse(session) : null);

    /// <summary>
    /// Checks a start request without starting it: the errors are those a start would refuse with.
    /// </summary>
    public Task<LiveSessionPreflightResponse> PreflightSessionAsync(
        LiveSessionStartRequest request,
        bool preflight,
        CancellationToken cancellationToken = default)
    {
        var errors = CheckStartRequest(request);
        return Task.FromResult(new LiveSessionPreflightResponse(
            null,
            request,
            Array.Empty<LiveExecutionAccountDto>(),
            Array.Empty<LiveSessionInstrumentDto>(),
            null,
            null,
            errors));
    }

    /// <summary>
    /// Registers the session and makes its broker client from the request's broker venue. A
    /// request that fails the preflight checks is refused before anything is made.
    /// </summary>
    public Task<LiveSessionStartResponse> StartSessionAsync(
        LiveSessionStartRequest request,
        System.Security.Principal.IPrincipal? ownerPrincipal,
        CancellationToken cancellationToken)
        => StartSessionCoreAsync(request, null, cancellationToken);

    private async Task<LiveSessionStartResponse> StartSessionCoreAsync(
        LiveSessionStartRequest request,
        string? portfolioId,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(isDisposed, this);
        ValidateStartRequest(request);
        if (LiveBrokerClientFactory is null)
            throw new InvalidOperationException("No live broker client factory is registered.");

        var options = ResolveBrokerVenueOptions(request);
        var session = new LiveSessionEntry
        {
            Id = Guid.NewGuid().ToString("N"),
            Request = request,
            Status = LiveSessionStatus.Starting,
            StartedAt = DateTime.UtcNow,
            ProviderId = options.ProviderId,
            BrokerVenueOptions = options,
            DataFeedVenueOptions = request.DataFeedVenueOptions?.Normalize(),
            HistoricalDataVenueOptions = request.HistoricalDataVenueOptions?.Normalize(),
            RunningOn = request.RunOn,
            PortfolioId = portfolioId,
        };
        sessions[session.Id] = session;
        try
        {
            session.BrokerClient = LiveBrokerClientFactory.Create(options);
            await session.BrokerClient.ConnectAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            session.Status = LiveSessionStatus.Failed;
            session.Error = ex.Message;
            session.CompletedAt = DateTime.UtcNow;
            Logger.LogWarning(ex, "Live session {SessionId} failed to connect its broker.", session.Id);
            throw;
        }

        // The history load, engine and algorithm loop are not in this build.
        session.Status = LiveSessionStatus.Failed;
        session.Error = "The live session run core is not in this build.";
        session.CompletedAt = DateTime.UtcNow;
        (session.BrokerClient as IDisposable)?.Dispose();
        throw new NotSupportedException(session.Error);
    }

    /// <summary>Replaces the request of a session that is not running; null for an unknown id.</summary>
    public Task<LiveSessionStartRequest?> UpdateSessionConfigurationAsync(
        string sessionId,
        LiveSessionStartRequest request,
        bool applyImmediately,
        CancellationToken cancellationToken = default)
    {
        if (!TryGetSession(sessionId, out var session))
            return Task.FromResult<LiveSessionStartRequest?>(null);

        ValidateStartRequest(request);
        if (applyImmediately && session.Status is LiveSessionStatus.Running or LiveSessionStatus.RemoteRunning)
            throw new InvalidOperationException($"Live session {session.Id} is running; stop it before changing its configuration.");

        session.Request = request;
        return Task.FromResult<LiveSessionStartRequest?>(request);
    }

    /// <summary>The session's status after a fixed-risk update; null for an unknown id.</summary>
    public Task<LiveSessionStatusResponse?> UpdateSessionFixedRiskAsync(
        string sessionId,
        LiveFixedRiskUpdateRequest request,
        CancellationToken cancellationToken = default)
        // The update request carries no fields in this build, so it changes nothing.
        => GetSessionStatusAsync(sessionId, cancellationToken);

    /// <summary>Stops the session; false for an unknown id.</summary>
    public Task<bool> StopSessionAsync(string sessionId, CancellationToken cancellationToken = default)
        => StopSessionAsync(sessionId, null, null, cancellationToken);

    /// <summary>Stops the session, noting the reason and user in the log; false for an unknown id.</summary>
    public Task<bool> StopSessionAsync(string sessionId, string? reason, string? user, CancellationToken cancellationToken)
    {
        if (!TryGetSession(sessionId, out var session))
            return Task.FromResult(false);

        Logger.LogInformation("Stopping live session {SessionId} ({Reason}, {User}).", session.Id, reason, user);
        StopSession(session);
        return Task.FromResult(true);
    }

    /// <summary>Stops the session and forgets it; false for an unknown id.</summary>
    public async Task<bool> RemoveSessionAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        if (!await StopSessionAsync(sessionId, cancellationToken).ConfigureAwait(false))
            return false;
        return sessions.TryRemove(sessionId, out _);
    }

    /// <summary>Pauses the session's trading; null for an unknown id.</summary>
    public Task<LiveSessionStatusResponse?> PauseSessionAsync(string sessionId, string? reason, CancellationToken cancellationToken = default)
    {
        if (!TryGetSession(sessionId, out var session))
            return Task.FromResult<LiveSessionStatusResponse?>(null);

        session.IsPaused = true;
        Logger.LogInformation("Paused live session {SessionId} ({Reason}).", session.Id, reason);
        return Task.FromResult<LiveSessionStatusResponse?>(ToStatusResponse(session));
    }

    /// <summary>Resumes the session's trading; null for an unknown id.</summary>
    public Task<LiveSessionStatusResponse?> ResumeSessionAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        if (!TryGetSession(sessionId, out var session))
            return Task.FromResult<LiveSessionStatusResponse?>(null);

        session.IsPaused = false;
        return Task.FromResult<LiveSessionStatusResponse?>(ToStatusResponse(session));
    }

    /// <summary>
    /// Starts each of the portfolio's sessions in order. When one cannot start, those already
    /// started are stopped, the portfolio is marked failed and the failure is thrown.
    /// </summary>
    public async Task<LivePortfolioStartResponse> StartPortfolioAsync(LivePortfolioStartRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
            throw new InvalidOperationException("A live portfolio needs a name.");
        if (request.Sessions.Count == 0)
            throw new InvalidOperationException("A live portfolio needs at least one session.");

        var run = new PortfolioRun { Id = Guid.NewGuid().ToString("N"), Request = request, Status = LivePortfolioStatus.Pending, StartedAtUtc = DateTime.UtcNow };
        portfolioRuns[run.Id] = run;
        await StartPortfolioSessionsAsync(run, null, cancellationToken).ConfigureAwait(false);
        var status = ToPortfolioStatus(run);
        return new LivePortfolioStartResponse { Id = run.Id, Status = status.Status, Portfolio = status };
    }

    /// <summary>The portfolio's status with its sessions'; null for an unknown id.</summary>
    public Task<LivePortfolioStatusResponse?> GetPortfolioStatusAsync(string portfolioId, CancellationToken cancellationToken = default)
        => Task.FromResult(TryGetPortfolio(portfolioId, out var run) ? ToPortfolioStatus(run) : null);

    /// <summary>Every portfolio, oldest start first.</summary>
    public Task<IReadOnlyList<LivePortfolioStatusResponse>> GetPortfoliosAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<LivePortfolioStatusResponse> statuses = portfolioRuns.Values
            .OrderBy(run => run.StartedAtUtc)
            .Select(ToPortfolioStatus)
            .ToList();
        return Task.FromResult(statuses);
    }

    /// <summary>Stops the portfolio's sessions; false for an unknown id.</summary>
    public Task<bool> StopPortfolioAsync(string portfolioId, CancellationToken cancellationToken = default)
    {
        if (!TryGetPortfolio(portfolioId, out var run))
            return Task.FromResult(false);

        StopPortfolioSessions(run);
        run.Status = LivePortfolioStatus.Stopped;
        return Task.FromResult(true);
    }

    /// <summary>
    /// Stops the portfolio's sessions and starts them again from their requests, with the
    /// restart's recovery mode when it names one; false for an unknown id.
    /// </summary>
    public async Task<bool> RestartPortfolioAsync(string portfolioId, CancellationToken cancellationToken, LiveSessionRestartRequest? restart = null)
    {
        if (!TryGetPortfolio(portfolioId, out var run))
            return false;

        StopPortfolioSessions(run);
        ForgetPortfolioSessions(run);
        run.SessionIds.Clear();
        run.Error = null;
        run.Status = LivePortfolioStatus.Pending;
        await StartPortfolioSessionsAsync(run, restart?.RecoveryModeOverride, cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// The chart bars of the session that ran the strategy run, the newest maxBars of them. The
    /// bar store belongs to the run core, which is not in this build, so a
    /// session holds no bars and the page is empty.
    /// </summary>
    public Task<LiveSessionChartBarsResponse> GetAuditStrategyRunBarsAsync(string strategyRunId, int maxBars, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(strategyRunId);
        return Task.FromResult(new LiveSessionChartBarsResponse());
    }

    /// <summary>Stops the portfolio's sessions and forgets them and it; false for an unknown id.</summary>
    public Task<bool> RemovePortfolioAsync(string portfolioId, CancellationToken cancellationToken = default)
    {
        if (!portfolioRuns.TryRemove(portfolioId?.Trim() ?? string.Empty, out var run))
            return Task.FromResult(false);

        StopPortfolioSessions(run);
        ForgetPortfolioSessions(run);
        return Task.FromResult(true);
    }

    private async Task StartPortfolioSessionsAsync(PortfolioRun run, string? recoveryModeOverride, CancellationToken cancellationToken)
    {
        try
        {
            foreach (var sessionRequest in run.Request.Sessions)
            {
                sessionRequest.RunOn ??= run.Request.RunOn;
                if (!string.IsNullOrWhiteSpace(recoveryModeOverride))
                    sessionRequest.RecoveryMode = recoveryModeOverride;
                var started = await StartSessionCoreAsync(sessionRequest, run.Id, cancellationToken).ConfigureAwait(false);
                run.SessionIds.Add(started.Id);
            }

            run.Status = LivePortfolioStatus.Running;
        }
        catch (Exception ex)
        {
            StopPortfolioSessions(run);
            run.Status = LivePortfolioStatus.Failed;
            run.Error = ex.Message;
            throw;
        }
    }

    private void StopPortfolioSessions(PortfolioRun run)
    {
        foreach (var session in sessions.Values.Where(session => string.Equals(session.PortfolioId, run.Id, StringComparison.Ordinal)))
            StopSession(session);
    }

    private void ForgetPortfolioSessions(PortfolioRun run)
    {
        foreach (var session in sessions.Values.Where(session => string.Equals(session.PortfolioId, run.Id, StringComparison.Ordinal)).ToList())
            sessions.TryRemove(session.Id, out _);
    }

    private bool TryGetPortfolio(string? portfolioId, out PortfolioRun run)
    {
        run = null!;
        return !string.IsNullOrWhiteSpace(portfolioId) && portfolioRuns.TryGetValue(portfolioId.Trim(), out run!);
    }

    private LivePortfolioStatusResponse ToPortfolioStatus(PortfolioRun run)
    {
        var runSessions = sessions.Values
            .Where(session => string.Equals(session.PortfolioId, run.Id, StringComparison.Ordinal))
            .ToList();
        // A running portfolio with a session that has stopped or failed is degraded.
        var status = run.Status == LivePortfolioStatus.Running
            && runSessions.Any(session => session.Status is LiveSessionStatus.Stopped or LiveSessionStatus.Failed or LiveSessionStatus.Error)
                ? LivePortfolioStatus.Degraded
                : run.Status;
        return new LivePortfolioStatusResponse
        {
            Id = run.Id,
            Name = run.Request.Name,
            RunOn = run.Request.RunOn,
            Status = status.ToString(),
            Error = run.Error,
            StartedAt = run.StartedAtUtc,
            Sessions = runSessions.OrderBy(session => session.StartedAt).Select(ToStatusResponse).ToList(),
        };
    }

    /// <summary>
    /// Looks the query up as a symbol of the market's broker, through a client made for the
    /// market's venue and the connection the screener names. A failed search answers with its
    /// error and what was found.
    /// </summary>
    public async Task<(List<ScreenerSymbolEntry> Instruments, string? Error)> SearchInstrumentsAsync(
        string market,
        string? query,
        int? limit,
        string? assetClass,
        string? connectionType,
        string? twsHost,
        int? twsPort,
        int? twsClientId,
        int? twsConnectTimeoutSeconds,
        string? accountCode,
        bool? isDemo,
        WelvoroConfiguration configuration,
        IServiceProvider services,
        CancellationToken cancellationToken)
    {
        var instruments = new List<ScreenerSymbolEntry>();
        if (string.IsNullOrWhiteSpace(query) || limit is <= 0)
            return (instruments, null);
        var factory = LiveBrokerClientFactory ?? services.GetService(typeof(ILiveBrokerClientFactory)) as ILiveBrokerClientFactory;
        if (factory is null)
            return (instruments, "No live broker client factory is registered.");

        ILiveBrokerClient? client = null;
        try
        {
            var options = new LiveVenueConnectionOptions
            {
                ProviderId = market,
                AccountCode = accountCode,
                IsDemo = isDemo ?? true,
                ConnectionType = connectionType,
                TwsHost = twsHost,
                TwsPort = twsPort,
                TwsClientId = twsClientId,
                TwsConnectTimeoutSeconds = twsConnectTimeoutSeconds,
            }.Normalize();
            client = factory.Create(options);
            await client.ConnectAsync(cancellationToken).ConfigureAwait(false);
            var symbol = query.Trim();
            if (await client.GetSymbolIdAsync(symbol, cancellationToken).ConfigureAwait(false) is { } symbolId)
            {
                instruments.Add(new ScreenerSymbolEntry
                {
                    Symbol = symbol,
                    Market = market,
                    AssetClass = assetClass,
                    Name = await client.GetSymbolNameAsync(symbolId, cancellationToken).ConfigureAwait(false) ?? symbol,
                });
            }

            return (instruments, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return (instruments, ex.Message);
        }
        finally
        {
            (client as IDisposable)?.Dispose();
        }
    }

    public Task<AlertExecutionAccountsResponse> GetExecutionAccountsAsync(CancellationToken cancellationToken)
        => Task.FromResult(new AlertExecutionAccountsResponse());

    /// <summary>A late entry needs a running algorithm session to price it.</summary>
    public Task<LiveLateEntryQuote> QuoteLateEntryAsync(NotificationActionExecutionRequest request, CancellationToken cancellationToken)
        => Task.FromResult(GetActiveSessions().Any(session => session.Status == LiveSessionStatus.Running)
            ? LiveLateEntryQuote.Unavailable("The running live sessions do not quote late entries in this build.")
            : LiveLateEntryQuote.Unavailable("No live session is running."));

    public void Dispose()
    {
        if (isDisposed)
            return;
        isDisposed = true;
        foreach (var session in sessions.Values)
            StopSession(session);
    }

    private bool TryGetSession(string? sessionId, out LiveSessionEntry session)
    {
        session = null!;
        return !string.IsNullOrWhiteSpace(sessionId) && sessions.TryGetValue(sessionId.Trim(), out session!);
    }

    private void StopSession(LiveSessionEntry session)
    {
        session.IsStopping = true;
        session.Cts.Cancel();
        if (session.Status is not (LiveSessionStatus.Failed or LiveSessionStatus.Error))
            session.Status = LiveSessionStatus.Stopped;
        session.CompletedAt ??= DateTime.UtcNow;
        (session.BrokerClient as IDisposable)?.Dispose();
        session.IsStopping = false;
    }

    /// <summary>
    /// The reason a start request is refused before anything is made; none for a request that
    /// passes.
    /// </summary>
    private static List<string> CheckStartRequest(LiveSessionStartRequest request)
    {
        try
        {
            ValidateStartRequest(request);
            return [];
        }
        catch (InvalidOperationException ex)
        {
            return [ex.Message];
        }
    }

    /// <summary>The request's broker venue: its own venue options, else those its fields name.</summary>
    private static LiveVenueConnectionOptions ResolveBrokerVenueOptions(LiveSessionStartRequest request)
        => (request.BrokerVenueOptions ?? new LiveVenueConnectionOptions
        {
            ProviderId = request.BrokerId ?? string.Empty,
            AccountId = request.AccountId,
            AccountCode = request.AccountCode,
            IsDemo = request.IsDemo,
            ClientId = request.ClientId,
            ClientSecret = request.ClientSecret,
            ApiKey = request.ApiKey,
            ApiSecret = request.ApiSecret,
            AccessToken = request.AccessToken,
            RefreshToken = request.RefreshToken,
            ConnectionType = request.ConnectionType,
            TwsHost = request.TwsHost,
            TwsPort = request.TwsPort,
            TwsClientId = request.TwsClientId,
            BaseUrl = request.BaseUrl,
            WebSocketUrl = request.WebSocketUrl,
            MarketDataBaseUrl = request.MarketDataBaseUrl,
            MarketDataWebSocketUrl = request.MarketDataWebSocketUrl,
            MarketDataFeed = request.MarketDataFeed,
            SessionCookie = request.SessionCookie,
            CsrfToken = request.CsrfToken,
            EnableExtendedHours = request.EnableExtendedHours ?? false,
        }).Normalize();

    private static LiveSessionStatusResponse ToStatusResponse(LiveSessionEntry session)
    {
        var request = session.Request;
        return new LiveSessionStatusResponse
        {
            Id = session.Id,
            InstanceKey = request.InstanceKey,
            PortfolioId = session.PortfolioId,
            Algorithm = request.Algorithm,
            Symbol = request.Symbol,
            DataResolution = request.DataResolution,
            BrokerId = session.ProviderId ?? request.BrokerId,
            AccountId = request.AccountId,
            AccountCode = request.AccountCode,
            IsDemo = request.IsDemo,
            Status = session.Status.ToString(),
            Error = session.Error,
            Paused = session.IsPaused,
            LastBrokerError = session.LastBrokerError,
            StartedAt = session.StartedAt,
            LiveInputStatus = session.LiveInputStatus,
            LiveInputDetails = session.LiveInputDetails,
            IsLiveInputStale = session.IsLiveInputStale,
            LiveInputFaultAtUtc = session.LiveInputFaultAtUtc,
        };
    }
}
