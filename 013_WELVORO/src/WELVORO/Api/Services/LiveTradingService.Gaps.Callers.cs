using WELVORO.Api.Models;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Risk;

namespace WELVORO.Api.Services;

/// <summary>
/// The calls that files outside the class make on it and that no piece declares: the factor-risk
/// holdings (FactorRiskHoldingsDataService), the fleet-risk budget and its evaluation (the fleet
/// endpoints and FleetRiskMonitorService), the simulated-state reset (Program.22), the order-flow
/// history target, the connection a market or account key names (the standalone alerts), the
/// portfolio start's tier rule (Program.Portfolio), manual actions (the worker hosting) and the audit
/// detail (the audit report). They read the session registry of the interim entry (pieces .2/.19).
/// </summary>
public sealed partial class LiveTradingService
{
    // Piece .2 declares this field and no piece sets it; the store is made on first use.
    private FleetRiskStore FleetRiskStore;

    /// <summary>The saved fleet-risk budgets, kept under the data folder's fleet-risk folder.</summary>
    public FleetRiskStore FleetRisk
        => FleetRiskStore ??= new FleetRiskStore(Path.Combine(TradingConfiguration.DataFolder, "fleet-risk"));

    /// <summary>One account of each session's broker connection, live sessions first met first.</summary>
    public IEnumerable<FactorRiskAccountData> GetAccounts()
        => sessions.Values
            .Select(session => (Session: session, Key: BuildAccountKey(session)))
            .Where(item => item.Key is not null)
            .GroupBy(item => item.Key!.Value.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => ToAccountData(group.Key, group.First().Key!.Value.BrokerId, group.First().Key!.Value.IsLive, group.Select(item => item.Session).ToList()))
            .ToList();

    /// <summary>
    /// The monitored broker connections that no session's account covers (shared connections kept
    /// for their open positions).
    /// </summary>
    public IEnumerable<FactorRiskAccountData> GetAdditionalAccounts()
    {
        var covered = GetAccounts().Select(account => account.AccountId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return sharedBrokerStates
            .Where(entry => entry.Value.Monitored && LiveAccountKey.Normalize(entry.Key) is { } key && !covered.Contains(key))
            .Select(entry => new FactorRiskAccountData
            {
                AccountId = LiveAccountKey.Normalize(entry.Key)!,
                Broker = entry.Value.ProviderId,
                IsLive = LiveAccountKey.IsLive(entry.Key),
                Currency = entry.Value.AccountCurrency ?? "USD",
                DataSource = "monitored-account",
                PositionCount = entry.Value.AccountPositionsBySymbol.Count,
            })
            .ToList();
    }

    /// <summary>
    /// The holdings of every account: each session's open positions, the accounts' equity as NAV and
    /// the conversion series the caller loaded. A requested ticker list keeps only those symbols.
    /// </summary>
    public Task<FactorRiskHoldingsDataResult> LoadFactorRiskHoldingsAsync(
        FactorRiskHoldingsRequest request,
        FactorRiskDataResult currencyData,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        var accounts = GetAccounts().Concat(GetAdditionalAccounts()).ToList();
        var tickers = request.Tickers is { Count: > 0 }
            ? request.Tickers.Where(ticker => !string.IsNullOrWhiteSpace(ticker)).Select(ticker => ticker.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase)
            : null;
        var now = DateTime.UtcNow;
        var positions = sessions.Values
            .SelectMany(session => GetSessionLivePositions(session).Select(position => (Session: session, Position: position)))
            .Where(item => tickers is null || tickers.Contains(item.Position.Symbol))
            .Select(item => new FactorRiskHoldingData
            {
                Symbol = item.Position.Symbol,
                Currency = item.Session.AccountCurrency ?? item.Session.BrokerAccountCurrency,
                Quantity = string.Equals(item.Position.Side, "Sell", StringComparison.OrdinalIgnoreCase) ? -item.Position.QuantityLots : item.Position.QuantityLots,
                MarketValue = item.Position.CurrentPrice is { } price ? price * item.Position.QuantityLots : null,
                UnrealizedPnl = item.Position.UnrealizedPnl,
                LastUpdatedUtc = item.Position.PriceObservedAtUtc,
                Venue = item.Session.ProviderId,
                CurrentPriceBase = item.Position.CurrentPrice,
            })
            .ToList();
        var equities = accounts.Where(account => account.Equity.HasValue).Select(account => account.Equity!.Value).ToList();
        var diagnostics = new List<string>();
        if (accounts.Count == 0)
            diagnostics.Add("No live or monitored broker account is connected.");
        return Task.FromResult(new FactorRiskHoldingsDataResult
        {
            Accounts = accounts,
            Positions = positions,
            CurrencySeries = currencyData?.Series ?? [],
            Nav = equities.Count == 0 ? null : equities.Sum(),
            GrossNotional = positions.Count == 0 ? null : positions.Sum(position => Math.Abs(position.MarketValue ?? 0m)),
            RetrievedAtUtc = now,
            Diagnostics = diagnostics,
        });
    }

    /// <summary>Saves an account's fleet-risk budget and evaluates it at once.</summary>
    public Task<FleetRiskLimitsDto> SaveFleetRiskLimitsAsync(FleetRiskLimitsDto request, CancellationToken cancellationToken)
    {
        try
        {
            return Task.FromResult(FleetRisk.SaveLimits(request, DateTime.UtcNow));
        }
        catch (FleetRiskValidationException ex)
        {
            throw new LiveFleetRequestException(400, "invalid_request", ex.Message);
        }
    }

    /// <summary>
    /// Measures every account that has a saved budget (or the one named) from its sessions and lists
    /// the limits each breaches. A monitor tick (signalMarketActivity) logs the breaches it finds.
    /// </summary>
    public Task<IReadOnlyList<FleetRiskEvaluation>> EvaluateFleetRiskAsync(
        bool signalMarketActivity,
        CancellationToken cancellationToken,
        string? accountKey = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var now = DateTime.UtcNow;
        var results = new List<FleetRiskEvaluation>();
        foreach (var limits in FleetRisk.GetAllLimits())
        {
            var key = LiveAccountKey.Normalize(limits.AccountKey);
            if (key is null || (accountKey is not null && !string.Equals(key, accountKey, StringComparison.OrdinalIgnoreCase)))
                continue;
            var accountSessions = sessions.Values
                .Where(session => string.Equals(GetAccountKey(session), key, StringComparison.OrdinalIgnoreCase))
                .ToList();
            var metrics = MeasureFleetRisk(accountSessions, now);
            var breaches = limits.Enabled ? FindFleetRiskBreaches(limits, metrics) : [];
            if (signalMarketActivity && breaches.Count > 0)
                Logger.LogWarning("Fleet risk budget of {AccountKey} breached: {Breaches}.", key, string.Join("; ", breaches));
            results.Add(new FleetRiskEvaluation(key, limits, metrics, breaches, now));
        }
        return Task.FromResult<IReadOnlyList<FleetRiskEvaluation>>(results);
    }

    /// <summary>
    /// Resets the simulated broker state of one session; false for an unknown id. Only a session
    /// on the simulated venue has such a state.
    /// </summary>
    public async Task<bool> ResetSessionSimulationStateAsync(string sessionId, CancellationToken cancellationToken)
    {
        if (!TryGetSession(sessionId, out var session))
            return false;
        if (!string.Equals(TradingVenueIds.Normalize(GetVenueOptions(session).ProviderId), TradingVenueIds.Simulation, StringComparison.Ordinal))
            throw new InvalidOperationException($"Live session '{session.Id}' does not run on the simulated venue.");
        if (session.BrokerClient is null)
            throw new InvalidOperationException($"Live session '{session.Id}' has no broker connection to reset.");
        await session.BrokerClient.ResetSimulationStateAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>The session that a strategy target names, by session id or instance key; null when none does.</summary>
    public OrderFlowHistoryTarget? ResolveOrderFlowHistoryTarget(string target)
    {
        if (string.IsNullOrWhiteSpace(target))
            return null;
        var session = TryGetSession(target, out var byId)
            ? byId
            : sessions.Values.FirstOrDefault(candidate => string.Equals(candidate.Request.InstanceKey, target.Trim(), StringComparison.OrdinalIgnoreCase));
        return session is null
            ? null
            : new OrderFlowHistoryTarget(session.Id, session.Request.Symbol, ResolveVenueId(session), session.Request.DataResolution);
    }

    /// <summary>
    /// The connection that a market or account key names: a session's id or account key gives that
    /// session's broker connection, a monitored connection's key its own; else an account key
    /// (provider:mode:account) or a bare provider id gives a new connection to it.
    /// </summary>
    public LiveVenueConnectionOptions ResolveConnectionOptions(string marketOrAccountKey)
    {
        if (string.IsNullOrWhiteSpace(marketOrAccountKey))
            throw new ArgumentException("A market or account key is required.", nameof(marketOrAccountKey));
        var key = marketOrAccountKey.Trim();
        if (TryGetSession(key, out var session))
            return GetVenueOptions(session);
        var accountKey = LiveAccountKey.Normalize(key);
        if (accountKey is not null)
        {
            var owner = sessions.Values.FirstOrDefault(candidate => string.Equals(GetAccountKey(candidate), accountKey, StringComparison.OrdinalIgnoreCase));
            if (owner is not null)
                return GetVenueOptions(owner);
            LiveAccountKey.TryParse(accountKey, out var providerId, out var mode, out var accountId);
            return new LiveVenueConnectionOptions
            {
                ProviderId = providerId!,
                IsDemo = mode == LiveBrokerAccountModes.Paper,
                AccountId = long.TryParse(accountId, out var numericId) ? numericId : 0,
                AccountCode = long.TryParse(accountId, out _) ? null : accountId,
            }.Normalize();
        }
        if (!TradingVenueIds.TryNormalize(key, out var venue))
            throw new ArgumentException($"'{key}' names no live session, account or venue.", nameof(marketOrAccountKey));
        return new LiveVenueConnectionOptions { ProviderId = venue }.Normalize();
    }

    /// <summary>
    /// Paper and simulated sessions stay free; a portfolio that trades any real broker account needs
    /// the professional tier.
    /// </summary>
    public static Task<bool> PortfolioStartRequiresProfessionalAccessAsync(LivePortfolioStartRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Task.FromResult(request.Sessions.Any(session =>
        {
            var providerId = session.BrokerVenueOptions?.ProviderId ?? session.BrokerId;
            return !(session.BrokerVenueOptions?.IsDemo ?? session.IsDemo)
                && !string.IsNullOrWhiteSpace(providerId)
                && !string.Equals(TradingVenueIds.Normalize(providerId), TradingVenueIds.Simulation, StringComparison.Ordinal);
        }));
    }

    /// <summary>
    /// Runs one of the session's manual actions; null for an unknown id. A session that is not
    /// running, or whose algorithm does not offer the action, refuses it.
    /// </summary>
    public Task<LiveSessionActionResponse?> TriggerSessionActionAsync(string sessionId, LiveSessionActionRequest request)
    {
        if (!TryGetSession(sessionId, out var session))
            return Task.FromResult<LiveSessionActionResponse?>(null);
        var refusal = session.Status is not (LiveSessionStatus.Running or LiveSessionStatus.RemoteRunning)
            ? $"Live session {session.Id} is not running."
            : session.IsPaused
                ? $"Live session {session.Id} is paused."
                : $"The algorithm of live session {session.Id} offers no action '{request.ActionId}'.";
        return Task.FromResult<LiveSessionActionResponse?>(new LiveSessionActionResponse
        {
            SessionId = session.Id,
            ActionId = request.ActionId,
            Accepted = false,
            IsSuccess = false,
            Message = refusal,
        });
    }

    /// <summary>The audit store's record of one strategy run, with at most eventLimit trades; null when none is stored.</summary>
    public LiveStrategyRunAuditDetailDto? GetAuditStrategyRunDetail(string strategyRunId, int eventLimit)
        => TradeAuditStore.GetStrategyRunDetail(strategyRunId, eventLimit);

    private FactorRiskAccountData ToAccountData(string key, string brokerId, bool isLive, IReadOnlyList<LiveSessionEntry> accountSessions)
    {
        var first = accountSessions[0];
        return new FactorRiskAccountData
        {
            AccountId = key,
            Broker = brokerId,
            IsLive = isLive,
            Currency = first.AccountCurrency ?? first.BrokerAccountCurrency ?? "USD",
            Equity = accountSessions.Select(session => session.BrokerAccountBalance).FirstOrDefault(balance => balance.HasValue),
            DataSource = "live-session",
            PositionCount = accountSessions.Sum(session => session.LivePositions.Count),
        };
    }

    /// <summary>
    /// The fleet figures of one account's sessions: loss as the sum of open losses, exposure in lots,
    /// margin, open positions, the worst session, orders sent in the last minute and the longest
    /// feed silence.
    /// </summary>
    private static FleetRiskMetrics MeasureFleetRisk(IReadOnlyList<LiveSessionEntry> accountSessions, DateTime nowUtc)
    {
        var positions = accountSessions.SelectMany(session => GetSessionLivePositions(session).Select(position => (session, position))).ToList();
        var sessionLosses = accountSessions
            .Select(session => (session.Id, Pnl: GetSessionLivePositions(session).Sum(position => position.UnrealizedPnl ?? 0m)))
            .ToList();
        var worst = sessionLosses.Where(item => item.Pnl < 0m).OrderBy(item => item.Pnl).FirstOrDefault();
        var orderCounts = accountSessions
            .Select(session => (session.Id, Count: session.Orders.Values.Count(order => order.CreatedAt is { } created && nowUtc - created <= TimeSpan.FromMinutes(1))))
            .ToList();
        var busiest = orderCounts.OrderByDescending(item => item.Count).FirstOrDefault();
        var silences = accountSessions
            .Where(session => session.LastAcceptedSpotTimestampUtc.HasValue)
            .Select(session => (session.Id, Seconds: (decimal)(nowUtc - session.LastAcceptedSpotTimestampUtc!.Value).TotalSeconds))
            .OrderByDescending(item => item.Seconds)
            .ToList();
        var dailyLoss = sessionLosses.Sum(item => item.Pnl);
        var margins = positions.Where(item => item.position.UsedMargin.HasValue).Select(item => item.position.UsedMargin!.Value).ToList();
        return new FleetRiskMetrics
        {
            DailyLoss = dailyLoss < 0m ? -dailyLoss : 0m,
            GrossExposureLots = positions.Sum(item => Math.Abs(item.position.QuantityLots)),
            UsedMargin = positions.Count == 0 ? 0m : margins.Count == positions.Count ? margins.Sum() : null,
            OpenPositions = positions.Count,
            WorstSessionLoss = worst.Id is null ? null : -worst.Pnl,
            WorstSessionId = worst.Id,
            OrdersPerMinute = busiest.Count,
            BusiestSessionId = busiest.Count > 0 ? busiest.Id : null,
            FeedSilenceSeconds = silences.Count == 0 ? null : silences[0].Seconds,
            SilentSessionId = silences.Count == 0 ? null : silences[0].Id,
        };
    }

    /// <summary>The set limits that the figures exceed; an unset limit or an unmeasured figure passes.</summary>
    internal static IReadOnlyList<string> FindFleetRiskBreaches(FleetRiskLimitsDto limits, FleetRiskMetrics metrics)
    {
        var breaches = new List<string>();
        if (limits.DailyLossLimit is { } dailyLoss && metrics.DailyLoss > dailyLoss)
            breaches.Add($"daily loss {metrics.DailyLoss} exceeds {dailyLoss}");
        if (limits.MaxGrossExposureLots is { } exposure && metrics.GrossExposureLots > exposure)
            breaches.Add($"gross exposure {metrics.GrossExposureLots} lots exceeds {exposure}");
        if (limits.MaxUsedMargin is { } margin && metrics.UsedMargin > margin)
            breaches.Add($"used margin {metrics.UsedMargin} exceeds {margin}");
        if (limits.PerSessionLossLimit is { } sessionLoss && metrics.WorstSessionLoss > sessionLoss)
            breaches.Add($"session {metrics.WorstSessionId} loss {metrics.WorstSessionLoss} exceeds {sessionLoss}");
        if (limits.MaxOpenPositions is { } openPositions && metrics.OpenPositions > openPositions)
            breaches.Add($"{metrics.OpenPositions} open positions exceed {openPositions}");
        if (limits.MaxOrdersPerMinute is { } ordersPerMinute && metrics.OrdersPerMinute > ordersPerMinute)
            breaches.Add($"session {metrics.BusiestSessionId} sent {metrics.OrdersPerMinute} orders a minute, over {ordersPerMinute}");
        if (limits.FeedSilenceSeconds is { } silence && metrics.FeedSilenceSeconds > silence)
            breaches.Add($"session {metrics.SilentSessionId} feed silent {metrics.FeedSilenceSeconds:0} s, over {silence} s");
        return breaches;
    }

    /// <summary>One account's fleet-risk budget, its measured figures and the limits they breach.</summary>
    public sealed record FleetRiskEvaluation(
        string AccountKey,
        FleetRiskLimitsDto Limits,
        FleetRiskMetrics Metrics,
        IReadOnlyList<string> Breaches,
        DateTime EvaluatedAtUtc);

    /// <summary>The session behind an order-flow history request and the timeframe it runs on.</summary>
    public sealed record OrderFlowHistoryTarget(string SessionId, string Symbol, string VenueId, string Timeframe);
}
