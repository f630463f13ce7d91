using WELVORO.Api.Models;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Risk;
using OpenAPI.Net;

namespace WELVORO.Api.Services;

/// <summary>
/// The calls that files outside the class make on it: the factor-risk
/// holdings (FactorRiskHoldingsDataService), the fleet-risk budget and its evaluation (the fleet
/// endpoints and FleetRiskMonitorService), the simulated-state reset, the order-flow
/// history target, the connection a market or account key names (the standalone alerts), the
/// portfolio start's tier rule (Program.Portfolio), manual actions (the worker hosting) and the audit
/// detail (the audit report). They read the session registry.
/// </summary>
public sealed partial class LiveTradingService
{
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

    private MonitoredBrokerAccountsStore MonitoredAccounts
        => MonitoredBrokerAccountsStore ??= new MonitoredBrokerAccountsStore(TradingConfiguration);

    /// <summary>The mode (live or paper) of an account a session or a monitored connection trades; null when none does.</summary>
    public string? TryGetKnownAccountMode(string accountId)
    {
        var key = LiveAccountKey.Normalize(accountId);
        if (key is null || !(AccountSessions(key).Any() || sharedBrokerStates.Keys.Any(state => string.Equals(LiveAccountKey.Normalize(state), key, StringComparison.OrdinalIgnoreCase))))
            return null;
        return LiveAccountKey.IsLive(key) ? LiveBrokerAccountModes.Live : LiveBrokerAccountModes.Paper;
    }

    /// <summary>
    /// The trades of a broker account's sessions that opened or closed in the window, newest first;
    /// null when no session trades the account.
    /// </summary>
    public Task<IReadOnlyList<LiveTradeDto>?> GetBrokerAccountHistoryAsync(
        string brokerAccountId, DateTime? fromUtc, DateTime? toUtc, int limit, CancellationToken cancellationToken)
    {
        var key = LiveAccountKey.Normalize(brokerAccountId);
        var accountSessions = key is null ? [] : AccountSessions(key).ToList();
        if (accountSessions.Count == 0)
            return Task.FromResult<IReadOnlyList<LiveTradeDto>?>(null);
        IReadOnlyList<LiveTradeDto> trades = accountSessions
            .SelectMany(session => session.Trades.Values)
            .Where(trade => (fromUtc is null || (trade.ExitTime ?? trade.EntryTime) >= fromUtc) && (toUtc is null || trade.EntryTime <= toUtc))
            .OrderByDescending(trade => trade.ExitTime ?? trade.EntryTime)
            .Take(Math.Max(limit, 0))
            .ToList();
        return Task.FromResult<IReadOnlyList<LiveTradeDto>?>(trades);
    }

    /// <summary>
    /// Pauses the running sessions of the account (or of all accounts) and closes each open
    /// position at market through the session's broker connection.
    /// </summary>
    public async Task<LiveFlattenAllResponse> FlattenAllAsync(LiveFlattenAllRequest request, string? user, CancellationToken cancellationToken)
        => await FlattenAsync(request.AccountKey, request.Reason, user, stop: false, cancellationToken).ConfigureAwait(false);

    /// <summary>Flattens the account's (or every) session as FlattenAllAsync does, then stops them.</summary>
    public async Task<LiveFlattenAllResponse> EngageKillSwitchAsync(LiveKillSwitchRequest request, string? user, CancellationToken cancellationToken)
        => await FlattenAsync(request.AccountKey, request.Reason, user, stop: true, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Sends the order that a stale quote holds back on the account's symbol. The sessions hold
    /// back no order in this build (their engine is not in it), so a known account refuses.
    /// </summary>
    public Task<LiveSessionActionResponse> SendStaleQuoteOverrideAsync(
        string monitoredBrokerAccountId, string symbol, LiveStaleQuoteOverrideSendRequest request, string? user, CancellationToken cancellationToken)
    {
        var key = RequireKnownAccount(monitoredBrokerAccountId);
        throw new LiveFleetRequestException(409, "stale_quote_override_cannot_send", $"No order of {key} on {symbol} is held back by a stale quote.");
    }

    /// <summary>The alerts a session has sent, newest first; null for an unknown id. The session keeps none itself: they go to the notification publisher.</summary>
    public Task<IReadOnlyList<SentAlertDto>?> GetAlertsAsync(string sessionId, int limit, CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<SentAlertDto>?>(TryGetSession(sessionId, out _) ? Array.Empty<SentAlertDto>() : null);

    /// <summary>The session's feed, broker-sync and order-book health; null for an unknown id.</summary>
    public Task<LiveSessionDiagnosticsDto?> GetSessionDiagnosticsAsync(string sessionId, CancellationToken cancellationToken)
    {
        if (!TryGetSession(sessionId, out var session))
            return Task.FromResult<LiveSessionDiagnosticsDto?>(null);
        return Task.FromResult<LiveSessionDiagnosticsDto?>(new LiveSessionDiagnosticsDto
        {
            SessionId = session.Id,
            Status = session.Status.ToString(),
            Paused = session.IsPaused,
            Error = session.Error,
            LiveInputStatus = session.LiveInputStatus,
            LiveInputDetails = session.LiveInputDetails,
            IsLiveInputStale = session.IsLiveInputStale,
            LastAcceptedSpotTimestampUtc = session.LastAcceptedSpotTimestampUtc,
            BrokerSyncStatus = session.BrokerSyncStatus,
            BrokerSyncDetails = session.BrokerSyncDetails,
            LastBrokerError = session.LastBrokerError,
            LastBrokerSyncAtUtc = session.LastBrokerSyncAtUtc,
            OpenPositions = session.LivePositions.Count,
            OpenOrders = session.OpenOrders.Count,
            PendingOrders = session.PendingOrders.Count,
        });
    }

    /// <summary>The monitored accounts of the roster, with whether a connection to each stands and the sessions on it.</summary>
    public Task<IReadOnlyList<MonitoredBrokerAccountDto>> GetMonitoredBrokerAccountsAsync(CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<MonitoredBrokerAccountDto>>(MonitoredAccounts.GetAll().Select(record => ToMonitoredAccount(record.AccountKey, record.BrokerId, true)).ToList());

    /// <summary>Turns one account's monitoring on or off.</summary>
    public Task<MonitoredBrokerAccountDto> SetMonitoredBrokerAccountAsync(string monitoredBrokerAccountId, MonitoredBrokerAccountUpdateRequest request, CancellationToken cancellationToken)
    {
        var record = MonitoredAccounts.SetEnabled(monitoredBrokerAccountId, request.Enabled)
            ?? throw new LiveFleetRequestException(400, "invalid_request", $"'{monitoredBrokerAccountId}' is not an account key (venue:live|paper:account).");
        return Task.FromResult(ToMonitoredAccount(record.AccountKey, record.BrokerId, request.Enabled));
    }

    /// <summary>Turns several accounts' monitoring on or off; a key that does not parse refuses them all.</summary>
    public Task<IReadOnlyList<MonitoredBrokerAccountDto>> SetMonitoredBrokerAccountsBulkAsync(MonitoredBrokerAccountsBulkRequest request, CancellationToken cancellationToken)
    {
        var invalid = request.AccountKeys.FirstOrDefault(key => LiveAccountKey.Normalize(key) is null);
        if (invalid is not null || request.AccountKeys.Count == 0)
            throw new LiveFleetRequestException(400, "invalid_request", invalid is null ? "Name at least one account." : $"'{invalid}' is not an account key (venue:live|paper:account).");
        IReadOnlyList<MonitoredBrokerAccountDto> results = request.AccountKeys
            .Select(key => MonitoredAccounts.SetEnabled(key, request.Enabled)!)
            .Select(record => ToMonitoredAccount(record.AccountKey, record.BrokerId, request.Enabled))
            .ToList();
        return Task.FromResult(results);
    }

    /// <summary>The open positions of the sessions on a monitored account; null when the account is neither monitored nor traded.</summary>
    public Task<IReadOnlyList<LivePositionDto>?> GetCurrentPositionsAsync(string monitoredBrokerAccountId, CancellationToken cancellationToken)
    {
        var key = LiveAccountKey.Normalize(monitoredBrokerAccountId);
        if (key is null || (!MonitoredAccounts.IsEnabled(key) && !AccountSessions(key).Any()))
            return Task.FromResult<IReadOnlyList<LivePositionDto>?>(null);
        return Task.FromResult<IReadOnlyList<LivePositionDto>?>(AccountSessions(key).SelectMany(GetSessionLivePositions).ToList());
    }

    /// <summary>
    /// Closes one broker position of the account at market, through the connection of a session that
    /// trades it: the opposite side for the position's volume.
    /// </summary>
    public async Task<LiveBrokerAccountActionResponse> ExecuteBrokerAccountActionAsync(
        string monitoredBrokerAccountId, LiveBrokerAccountActionRequest request, string? user, CancellationToken cancellationToken)
    {
        var key = RequireKnownAccount(monitoredBrokerAccountId);
        if (request.PositionId is null || string.IsNullOrWhiteSpace(request.Symbol) || request.VolumeUnits is not > 0
            || !Enum.TryParse<ProtoOATradeSide>(request.Side, ignoreCase: true, out var side))
            throw new LiveFleetRequestException(400, "invalid_request", "A position id, symbol, side (Buy or Sell) and positive volume are required.");
        var session = AccountSessions(key).FirstOrDefault(candidate => candidate.BrokerClient is { IsConnected: true })
            ?? throw new LiveFleetRequestException(409, "broker_not_connected", $"No session holds a broker connection to {key}.");
        var symbolId = await session.BrokerClient.GetSymbolIdAsync(request.Symbol.Trim(), cancellationToken).ConfigureAwait(false)
            ?? throw new LiveFleetRequestException(404, "symbol_not_found", $"{key} does not trade {request.Symbol}.");
        var closingSide = side == ProtoOATradeSide.Buy ? ProtoOATradeSide.Sell : ProtoOATradeSide.Buy;
        Logger.LogInformation("Closing position {PositionId} of {AccountKey} for {User}.", request.PositionId, key, user);
        await session.BrokerClient.PlaceMarketOrderAsync(symbolId, closingSide, request.VolumeUnits.Value, comment: $"close {request.PositionId}", cancellationToken: cancellationToken).ConfigureAwait(false);
        return new LiveBrokerAccountActionResponse();
    }

    /// <summary>
    /// Takes a position or order of the account out of its session's management. The target must be
    /// one that a session on the account holds.
    /// </summary>
    public Task<LiveSessionActionResponse> ManualOverrideAsync(
        string monitoredBrokerAccountId, LiveManualOverrideRequest request, string? user, CancellationToken cancellationToken)
    {
        var key = RequireKnownAccount(monitoredBrokerAccountId);
        if (request.TargetOrderId is null == request.TargetPositionId is null)
            throw new LiveFleetRequestException(400, "invalid_request", "Name either a target order or a target position.");
        var owner = AccountSessions(key).FirstOrDefault(session => request.TargetPositionId is { } positionId
            ? session.LivePositions.ContainsKey(positionId)
            : session.OpenOrders.ContainsKey(request.TargetOrderId!.Value))
            ?? throw new LiveFleetRequestException(404, "target_not_found", $"No session on {key} holds that {(request.TargetPositionId is null ? "order" : "position")}.");
        if (request.TargetPositionId is { } heldPosition)
            owner.LivePositions.TryRemove(heldPosition, out _);
        else
            owner.OpenOrders.TryRemove(request.TargetOrderId!.Value, out _);
        Logger.LogInformation("Manual override on {AccountKey} by {User}: session {SessionId} releases its target.", key, user, owner.Id);
        return Task.FromResult(new LiveSessionActionResponse { SessionId = owner.Id, Accepted = true, IsSuccess = true, Message = "The session no longer manages the target." });
    }

    /// <summary>
    /// Connects every roster account that no shared connection covers yet, through the broker
    /// client factory; an account that cannot connect is logged and tried again on the next pass.
    /// </summary>
    public async Task ConnectMonitoredBrokerAccountsAsync(CancellationToken cancellationToken)
    {
        if (LiveBrokerClientFactory is null)
            return;
        foreach (var record in MonitoredAccounts.GetAll())
        {
            if (sharedBrokerStates.ContainsKey(record.AccountKey))
                continue;
            ILiveBrokerClient? client = null;
            try
            {
                var options = ResolveConnectionOptions(record.AccountKey);
                client = LiveBrokerClientFactory.Create(options);
                await client.ConnectAsync(cancellationToken).ConfigureAwait(false);
                sharedBrokerStates[record.AccountKey] = new PositionKey(record.AccountKey, client, options.ProviderId, false) { Monitored = true };
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                (client as IDisposable)?.Dispose();
                Logger.LogWarning(ex, "Monitored broker account {AccountKey} could not connect.", record.AccountKey);
            }
        }
    }

    private IEnumerable<LiveSessionEntry> AccountSessions(string accountKey)
        => sessions.Values.Where(session => string.Equals(GetAccountKey(session), accountKey, StringComparison.OrdinalIgnoreCase));

    private string RequireKnownAccount(string accountId)
    {
        var key = LiveAccountKey.Normalize(accountId);
        if (key is null || (!MonitoredAccounts.IsEnabled(key) && !AccountSessions(key).Any()))
            throw new LiveFleetRequestException(404, "monitored_broker_account_not_found", $"Unknown monitored broker account: {accountId}");
        return key;
    }

    private MonitoredBrokerAccountDto ToMonitoredAccount(string accountKey, string? providerId, bool enabled)
    {
        var accountSessions = AccountSessions(accountKey).ToList();
        return new MonitoredBrokerAccountDto
        {
            AccountKey = accountKey,
            ProviderId = providerId,
            Enabled = enabled,
            Connected = accountSessions.Any(session => session.BrokerClient is { IsConnected: true })
                || sharedBrokerStates.Any(state => string.Equals(LiveAccountKey.Normalize(state.Key), accountKey, StringComparison.OrdinalIgnoreCase) && state.Value.BrokerClient is { IsConnected: true }),
            OpenPositions = accountSessions.Sum(session => session.LivePositions.Count),
            SessionIds = accountSessions.Select(session => session.Id).ToList(),
        };
    }

    private async Task<LiveFlattenAllResponse> FlattenAsync(string? accountKey, string? reason, string? user, bool stop, CancellationToken cancellationToken)
    {
        string? key = null;
        if (!string.IsNullOrWhiteSpace(accountKey))
            key = LiveAccountKey.Normalize(accountKey) ?? throw new LiveFleetRequestException(400, "invalid_request", "Invalid account id.");
        var targets = (key is null ? sessions.Values : AccountSessions(key))
            .Where(session => session.Status is LiveSessionStatus.Running or LiveSessionStatus.Starting)
            .ToList();
        Logger.LogWarning("{Action} of {Count} live sessions ({AccountKey}) by {User}: {Reason}.", stop ? "Kill switch" : "Flatten", targets.Count, key ?? "all accounts", user, reason);
        var closed = 0;
        var failures = new List<string>();
        foreach (var session in targets)
        {
            session.IsPaused = true;
            foreach (var position in GetSessionLivePositions(session).ToList())
            {
                try
                {
                    if (session.BrokerClient is not { IsConnected: true } client)
                        throw new InvalidOperationException("its broker is not connected");
                    var side = string.Equals(position.Side, nameof(ProtoOATradeSide.Buy), StringComparison.OrdinalIgnoreCase) ? ProtoOATradeSide.Sell : ProtoOATradeSide.Buy;
                    await client.PlaceMarketOrderAsync(position.SymbolId, side, position.VolumeUnits, comment: $"flatten {position.PositionId}", cancellationToken: cancellationToken).ConfigureAwait(false);
                    closed++;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    failures.Add($"{session.Id} position {position.PositionId}: {ex.Message}");
                }
            }
            if (stop)
                StopSession(session);
        }
        return new LiveFlattenAllResponse { SessionIds = targets.Select(session => session.Id).ToList(), ClosedPositions = closed, Failures = failures, SessionsStopped = stop };
    }

    /// <summary>
    /// Prepares a live release: pauses the running sessions and saves a checkpoint of every session
    /// and portfolio under the data folder, for the next release to take over. Only one release is
    /// prepared at a time.
    /// </summary>
    public Task<LiveReleaseCheckpoint> PrepareReleaseAsync(CancellationToken cancellationToken)
    {
        lock (outerLock)
        {
            if (File.Exists(ReleaseCheckpointPath))
                throw new InvalidOperationException("A live release is already prepared; abort it first.");
            var checkpoint = new LiveReleaseCheckpoint
            {
                SchemaVersion = 1,
                Id = Guid.NewGuid().ToString("N"),
                // The checkpoint file leaves null values out, and Label must be present to read it back.
                Label = "prepared",
                CreatedAtUtc = DateTime.UtcNow,
                Sessions = sessions.Values.OrderBy(session => session.StartedAt).Select(ToReleaseCheckpoint).ToList(),
                Portfolios = portfolioRuns.Values.Select(run => new LiveReleasePortfolioCheckpoint
                {
                    Id = run.Id,
                    Name = run.Request.Name ?? run.Id,
                    StartedAtUtc = run.StartedAtUtc,
                    Status = run.Status.ToString(),
                    Error = run.Error,
                    InactiveMembers = [],
                }).ToList(),
            };
            Directory.CreateDirectory(Path.GetDirectoryName(ReleaseCheckpointPath)!);
            File.WriteAllText(ReleaseCheckpointPath, System.Text.Json.JsonSerializer.Serialize(checkpoint, WELVORO.Api.Serialization.WelvoroJsonSerializerContext.Default.LiveReleaseCheckpoint));
            foreach (var session in sessions.Values.Where(session => session.Status is LiveSessionStatus.Running or LiveSessionStatus.Starting && !session.IsPaused))
            {
                session.PreparingRelease = true;
                session.IsPaused = true;
            }
            return Task.FromResult(checkpoint);
        }
    }

    /// <summary>Aborts the prepared release: the sessions it paused resume and its checkpoint is removed.</summary>
    public Task<LiveReleaseCheckpoint> AbortReleaseAsync(CancellationToken cancellationToken)
    {
        lock (outerLock)
        {
            if (!File.Exists(ReleaseCheckpointPath))
                throw new InvalidOperationException("No live release is prepared.");
            var checkpoint = System.Text.Json.JsonSerializer.Deserialize(File.ReadAllText(ReleaseCheckpointPath), WELVORO.Api.Serialization.WelvoroJsonSerializerContext.Default.LiveReleaseCheckpoint)
                ?? throw new InvalidDataException("The prepared live release checkpoint is empty.");
            foreach (var session in sessions.Values.Where(session => session.PreparingRelease))
            {
                session.PreparingRelease = false;
                session.IsPaused = false;
            }
            File.Delete(ReleaseCheckpointPath);
            return Task.FromResult(checkpoint);
        }
    }

    private string ReleaseCheckpointPath => Path.Combine(TradingConfiguration.DataFolder, "live-release", "checkpoint.json");

    private static LiveReleaseSessionCheckpoint ToReleaseCheckpoint(LiveSessionEntry session) => new()
    {
        Id = session.Id,
        PortfolioId = session.PortfolioId ?? string.Empty,
        Name = session.Request.InstanceKey ?? session.Id,
        BotId = session.Request.Algorithm ?? string.Empty,
        Symbol = session.Request.Symbol,
        LeaderEnabled = false,
        ActiveLeaderBotId = string.Empty,
        StartedAtUtc = session.StartedAt,
        IsPaused = session.IsPaused,
        Status = session.Status.ToString(),
        LiveStatus = session.LiveInputStatus ?? string.Empty,
        LastLiveMessage = session.LiveInputDetails ?? string.Empty,
        TradeExecutionAudit = session.StrategyRunId ?? string.Empty,
        SafetyState = session.BrokerSyncStatus ?? string.Empty,
        BrokerRequests = session.LastBrokerError ?? string.Empty,
    };

    /// <summary>
    /// The alert source of every session, by session id: the feed its alerts come from, the algorithm
    /// kind, when it started and its feed warnings, from the session registry only.
    /// </summary>
    public IReadOnlyDictionary<string, LiveAlertSourceInfo> GetAlertSourceInfo()
        => sessions.Values.ToDictionary(session => session.Id, AlertSourceOf, StringComparer.Ordinal);

    /// <summary>A session's status and alert source; null for an unknown id.</summary>
    public (LiveSessionStatusResponse Status, LiveAlertSourceInfo Source)? GetAlertSource(string sessionId)
        => TryGetSession(sessionId, out var session) ? (ToStatusResponse(session), AlertSourceOf(session)) : null;

    private static LiveAlertSourceInfo AlertSourceOf(LiveSessionEntry session)
        => new(
            session.DataFeedKey ?? session.ProviderId ?? session.Request.BrokerId ?? string.Empty,
            "algorithm",
            [],
            [session.StartedAt],
            session.IsLiveInputStale && !string.IsNullOrWhiteSpace(session.LiveInputDetails) ? [session.LiveInputDetails] : []);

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
