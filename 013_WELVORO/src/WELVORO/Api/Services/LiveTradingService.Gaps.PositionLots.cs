using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using WELVORO.Api.Models;
using Microsoft.Extensions.Logging;
using WELVORO.Core.Events;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.CTrader.Configuration;
using WELVORO.Data.Loading;
using WELVORO.Engine.Portfolio;
using WELVORO.InteractiveBrokers;

namespace WELVORO.Api.Services;

/// <summary>
/// Position lots and exits, history coverage and repair, trade prints and depth, live quotes and
/// protection edits, recovered deals, the fleet's groups, execution owners and spot quotes.
/// </summary>
public sealed partial class LiveTradingService
{
    // The lots a session holds and the exit it hands to the broker.

    /// <summary>The session's quantity contract; a session without one cannot size broker volumes.</summary>
    private static LiveBrokerQuantityContract RequireQuantityContract(LiveSessionEntry session)
        => session.QuantityContract
            ?? throw new InvalidOperationException($"Live session {session.Id} has no broker quantity contract.");

    /// <summary>Whether the session trades a resolved symbol on a live broker connection.</summary>
    private static bool TradesOnLiveBroker(LiveSessionEntry session)
        => session.BrokerClient is not null && !session.IsSimulation && session.BrokerSymbolId > 0;

    /// <summary>The signed lots of the session's broker-backed virtual allocation, if it has one.</summary>
    private static decimal? GetBrokerBackedLots(LiveSessionEntry session)
        => session.BrokerBackedVirtualAllocation?.SignedQuantityLots;

    /// <summary>The key of the connection whose market-data streams (Sessions) serve the session.</summary>
    private static string GetConnectionKey(LiveSessionEntry session)
        => (session.ExecutionOwner ?? session).SharedBrokerKey ?? session.Id;

    /// <summary>Closes are told apart as the algorithm's own only on broker-connected sessions.</summary>
    private static bool TracksPlatformClose(LiveSessionEntry session)
        => session.BrokerClient is not null && !session.IsSimulation;

    /// <summary>Whether the close was submitted by the algorithm rather than by hand or recovery.</summary>
    private static bool IsPlatformClose(LiveSessionEntry session, Order order)
        => order.SubmissionSource == OrderSubmissionSource.Algorithm;

    /// <summary>
    /// Sends an exit once the session's broker symbol is known; an exit on an unresolved symbol is
    /// refused as not sent.
    /// </summary>
    private Task<ProtoOAExecutionEvent> ExitAfterBrokerIdentity(
        LiveSessionEntry session, long brokerSymbolId, Func<Task<ProtoOAExecutionEvent>> send)
    {
        if (brokerSymbolId <= 0 || session.BrokerClient is null)
            throw LiveBrokerExitNotSentException.Because(
                new InvalidOperationException($"Live session {session.Id} has no broker symbol to exit."), false);
        return send();
    }

    /// <summary>The exit plan of ReducePosition and the broker call that sends it.</summary>
    private sealed class ReductionState
    {
        public CancellationToken CancellationToken;
        public ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>? Reducer;
        public LiveBrokerOwnedExitPlan<ProtoOATradeSide>? Plan;

        public Task<ProtoOAExecutionEvent> ExecuteAsync() => Reducer!.ReduceOwnedPositionAsync(Plan!, CancellationToken);
    }

    // History coverage and the repair session.

    /// <summary>A stable identity of a connection key, used for repair requests and stored account codes.</summary>
    private static string GetEndpointIdentity(string connectionKey)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(connectionKey ?? string.Empty)));

    /// <summary>
    /// The venue options a provider's history is read through: the request's historical venue when
    /// it names that provider, else the request's broker venue under that provider.
    /// </summary>
    private static LiveVenueConnectionOptions ResolveProviderVenueOptions(
        LiveSessionStartRequest request, string providerId, LiveVenueConnectionOptions? fallback)
    {
        foreach (var candidate in new[] { request.HistoricalDataVenueOptions, request.DataFeedVenueOptions, fallback })
        {
            if (candidate is not null && string.Equals(candidate.ProviderId, providerId, StringComparison.OrdinalIgnoreCase))
                return candidate.Normalize();
        }

        return new LiveVenueConnectionOptions
        {
            ProviderId = providerId,
            AccountId = request.AccountId,
            AccountCode = request.AccountCode,
            IsDemo = request.IsDemo,
            MarketDataFeed = request.MarketDataFeed,
            EnableExtendedHours = request.EnableExtendedHours ?? false,
        }.Normalize();
    }

    /// <summary>The market profile whose identifier names the stored archive folder of a cTrader account.</summary>
    private static CTraderConfiguration ResolveMarketProfile(LiveVenueConnectionOptions options)
        => new() { AccountId = options.AccountId, IsDemo = options.IsDemo };

    /// <summary>Gap bounds moved to the starts of their bars; ticks keep their bounds.</summary>
    private static IReadOnlyList<MarketDataCoverageRange> AlignCoverageRanges(
        IReadOnlyList<MarketDataCoverageRange> ranges, Timeframe timeframe)
        => timeframe.IsTick
            ? ranges
            : ranges
                .Select(range => new MarketDataCoverageRange(AlignToBarStart(timeframe, range.FromUtc), AlignToBarStart(timeframe, range.ToUtc)))
                .Where(range => range.ToUtc >= range.FromUtc)
                .Distinct()
                .ToArray();

    /// <summary>The symbol the request gives for a role: the historical symbol for the history role, else its symbol.</summary>
    private static string? ResolveRoleSymbol(LiveSessionStartRequest request, string role)
        => role == Resources.ProviderCatalog.HistoricalSymbolRole()
            ? NormalizeOptionalSymbol(request.HistoricalDataSymbol) ?? request.Symbol
            : request.Symbol;

    /// <summary>The symbol a provider is asked for: the given one, else the fallback ticker.</summary>
    private static string ResolveProviderSymbol(string? symbol, LiveVenueConnectionOptions options, string fallback)
        => NormalizeOptionalSymbol(symbol) ?? fallback;

    /// <summary>A symbol the engine builds itself (it carries an engine identity), which no provider stores.</summary>
    private static bool IsSyntheticSymbol(Symbol symbol) => symbol.EngineIdentity is not null;

    /// <summary>An instrument's symbol must be given and must parse.</summary>
    private static void ValidateSymbol(string symbol)
    {
        if (string.IsNullOrWhiteSpace(symbol))
            throw new ArgumentException("An instrument needs a symbol.");
        Symbol.Parse(symbol.Trim());
    }

    private InteractiveBrokersConfiguration BuildInteractiveBrokersConfiguration(LiveVenueConnectionOptions options)
        => VenueAwareLiveBrokerClientFactory.BuildInteractiveBrokersConfiguration(options, TradingConfiguration);

    /// <summary>The label of the session's order or position with the id; null when neither holds it.</summary>
    private static string? ResolveRowLabel(LiveSessionEntry session, long id)
        => session.Orders.TryGetValue(id, out var order)
            ? order.Label
            : GetSessionLivePositions(session).FirstOrDefault(position => position.PositionId == id)?.Label;

    /// <summary>Keeps the gaps in which the session calendar expects a bar (GetUncoveredRanges).</summary>
    private sealed class CoverageFilter
    {
        public WeeklyTradingScheduleChartSessionCalendar? Calendar;

        public bool IsWithinSession(MarketDataCoverageRange range)
        {
            var now = DateTime.UtcNow;
            var minute = new DateTime(range.FromUtc.Ticks - (range.FromUtc.Ticks % TimeSpan.TicksPerMinute), DateTimeKind.Utc);
            for (; minute <= range.ToUtc && minute < now; minute = minute.AddMinutes(1))
            {
                if (Calendar!.ShouldHaveCompletedMinuteBar(minute))
                    return true;
            }

            return false;
        }
    }

    /// <summary>The rows a mapping left out (excluded ids, and rows that failed with their message).</summary>
    private sealed class ResultRecorder(IEnumerable<long>? excludedIds = null)
    {
        private readonly HashSet<long> excluded = new(excludedIds ?? []);

        public List<(long Id, string? Label, string Message, bool IsFlagged)> Rows { get; } = new();

        public bool IsExcluded(long id) => excluded.Contains(id);

        public void Record(long id, string? label, string message, bool isFlagged) => Rows.Add((id, label, message, isFlagged));
    }

    // Trade prints, depth and the extended-hours window.

    /// <summary>The clock the trading-hours checks read; the current UTC time.</summary>
    private readonly Func<DateTime> MarketHoursClock = () => DateTime.UtcNow;

    /// <summary>The failure codes a live engine fault is reported under.</summary>
    private static class WelvoroFailureCodes
    {
        public const string EngineFaultLiveMarketTrade = "engine_fault_live_market_trade";
        public const string EngineFaultLiveMarketDepth = "engine_fault_live_market_depth";
    }

    /// <summary>The session's orders, by local id.</summary>
    private static IEnumerable<LiveOrderDto> GetSessionOrders(LiveSessionEntry session) => session.Orders.Values;

    /// <summary>The session's orders, oldest first.</summary>
    private static List<LiveOrderDto> GetSortedOrders(LiveSessionEntry session)
        => GetSessionOrders(session).OrderBy(order => order.CreatedAt).ThenBy(order => order.LocalOrderId).ToList();

    /// <summary>The symbol the engine trades for the session.</summary>
    private static Symbol BuildLiveInstrument(LiveSessionEntry session) => GetEngineSymbol(session);

    /// <summary>
    /// Checked again under the market-data gate: a session stopped or stopping since the caller's
    /// first check takes no more market data.
    /// </summary>
    private static bool MarketDataReceiptHasBeenProcessed(LiveSessionEntry session)
        => session.Cts.IsCancellationRequested || session.Status != LiveSessionStatus.Running;

    /// <summary>
    /// Whether an equal print (symbol id, timestamp, price, size, trade id and the rest) already went
    /// to the engine; the first call for a print records it. Prints a minute older than the newest
    /// are forgotten.
    /// </summary>
    private static bool MarketTradeHasBeenProcessed(LiveSessionEntry session, WELVORO.Core.MarketData.TradePrint trade)
    {
        var seen = session.ProcessedMarketTrades;
        if (!seen.TryAdd(trade, 0))
            return true;
        if (seen.Count > 4096)
        {
            var cutoff = seen.Keys.Max(key => key.TimestampUnixMilliseconds) - 60_000;
            foreach (var key in seen.Keys.Where(key => key.TimestampUnixMilliseconds < cutoff).ToList())
                seen.TryRemove(key, out _);
        }

        return false;
    }

    /// <summary>Venues that take orders outside regular hours.</summary>
    private static bool SupportsExtendedHoursTrading(LiveSessionEntry session)
    {
        var venueId = ResolveVenueId(session);
        return TradingVenueIds.IsAlpaca(venueId) || TradingVenueIds.IsInteractiveBrokers(venueId);
    }

    /// <summary>
    /// Fails the session on an engine fault, unless its engine was already released (the session
    /// stopped or replaced it meanwhile).
    /// </summary>
    private void FailProductionEngineIfStillOwned(LiveSessionEntry session, string failureCode, string detail, Exception failure)
    {
        lock (session.EngineGate)
        {
            if (session.Engine is null)
                return;
        }

        session.Status = LiveSessionStatus.Failed;
        session.Error = string.IsNullOrEmpty(detail) ? $"{failureCode}: {failure.Message}" : $"{failureCode}: {detail}";
        session.CompletedAt ??= DateTime.UtcNow;
        session.Cts.Cancel();
        Logger.LogError(failure, "Live session {SessionId} failed: {FailureCode}", session.Id, failureCode);
    }

    /// <summary>The state of IsQuiescent: the session and the symbol a matching item holds.</summary>
    private sealed class SessionContext
    {
        public LiveSessionEntry Session = null!;
        public LiveTradingService Service = null!;
        public string? Candidate;

        private string SessionSymbol => Session.Symbol.ToString();

        public bool MatchesPosition(LivePositionDto position) => Matches(position.Symbol);

        public bool MatchesOrder(LiveOrderDto order) => Matches(order.Symbol);

        /// <summary>Another running session on the same account that holds the same symbol.</summary>
        public bool MatchesOtherSession(LiveSessionEntry other)
            => !ReferenceEquals(other, Session)
                && other.Status is LiveSessionStatus.Running or LiveSessionStatus.RemoteRunning
                && string.Equals(other.SharedBrokerKey, Session.SharedBrokerKey, StringComparison.OrdinalIgnoreCase)
                && (GetSessionLivePositions(other).Any(position => Matches(position.Symbol))
                    || GetSessionOrders(other).Any(order => Matches(order.Symbol)));

        private bool Matches(string? symbol)
        {
            if (!string.Equals(symbol, SessionSymbol, StringComparison.OrdinalIgnoreCase))
                return false;
            Candidate = symbol;
            return true;
        }
    }

    private sealed partial class LiveSessionEntry
    {
        /// <summary>The trade prints already sent to the engine, compared by all their values.</summary>
        public ConcurrentDictionary<WELVORO.Core.MarketData.TradePrint, byte> ProcessedMarketTrades { get; } = new();
    }

    // Live quotes, live bars and protection edits.

    /// <summary>
    /// The time (Unix ms) through which the session's engine has executed, if it has a cursor yet.
    /// The second argument names the asking feed (a quote time or an instrument's symbol id); the
    /// cursor is the session's own.
    /// </summary>
    private static long? ResolveExecutionCursorMs(LiveSessionEntry session, long feedKey)
        => session.Cursor > 0 ? session.Cursor : null;

    /// <summary>The views of the owner's execution instruments that run as sessions.</summary>
    private static IEnumerable<LiveSessionEntry> GetAdditionalInstrumentSessions(LiveSessionEntry owner)
        => owner.ExecutionInstruments.Values
            .Select(instrument => instrument.ExecutionView)
            .OfType<LiveSessionEntry>()
            .Where(view => !ReferenceEquals(view, owner));

    /// <summary>While history is being recovered, live bars only hydrate the engine.</summary>
    private static bool IsRecoveringHistory(LiveSessionEntry session)
        => session.IsRecovering || session.MarketDataRecoveryInProgress;

    /// <summary>Protection stays as it is while the session stops or is prepared for release.</summary>
    private static bool IsProtectionEditLocked(LiveSessionEntry session)
        => session.IsStopping || session.PreparingRelease;

    private static bool IsBrokerReady(LiveSessionEntry session)
        => session.BrokerClient is { IsConnected: true };

    private static bool TryGetActivePosition(LiveSessionEntry session, long positionId, out LivePositionDto? position)
    {
        position = GetSessionLivePositions(session).FirstOrDefault(candidate => candidate.PositionId == positionId);
        return position is not null;
    }

    private static bool IsPositionOpen(LiveSessionEntry session, long positionId)
        => TryGetActivePosition(session, positionId, out var position) && position!.VolumeUnits > 0;

    /// <summary>The engine's accounting mode for the session's symbol; netting without an engine.</summary>
    private static PositionAccountingMode GetPositionAccountingMode(LiveSessionEntry session)
    {
        var positions = session.Engine?.Positions;
        if (positions is null)
            return PositionAccountingMode.Netting;
        return positions is ExecutionAccountPositionManager manager
            ? manager.GetMode(GetEngineSymbol(session))
            : positions.Mode;
    }

    /// <summary>
    /// The price of a missing protection leg (1 stop-loss, 2 take-profit): the engine's level,
    /// else the tracked requirement's. A leg that is not missing, or a level on the wrong side of
    /// the entry, gives null (the latter with an error).
    /// </summary>
    private static decimal? ComputeLevel(
        int leg,
        decimal? engineLevel,
        decimal? requiredLevel,
        out string? error,
        LiveSessionEntry session,
        LivePositionDto position,
        ProtectionRequirements requirements,
        bool isLong,
        int missingMask)
    {
        error = null;
        if ((missingMask & leg) == 0)
            return null;

        var level = engineLevel ?? requiredLevel;
        if (level is not decimal price || price <= 0m)
        {
            error = $"No {GetProtectionMaskName(leg)} level is known for position {position.PositionId}.";
            return null;
        }

        // A stop sits below a long entry and above a short one; a target the other way round.
        var belowEntry = (leg == 1) == isLong;
        if (position.EntryPrice > 0m && (belowEntry ? price >= position.EntryPrice : price <= position.EntryPrice))
        {
            error = $"The {GetProtectionMaskName(leg)} level {FormatPrice(price)} is on the wrong side of the entry {FormatPrice(position.EntryPrice)}.";
            return null;
        }

        return NormalizePrice(session, price);
    }

    /// <summary>The legs a mask names: 1 stop-loss, 2 take-profit, 3 both.</summary>
    private static string GetProtectionMaskName(int mask) => mask switch
    {
        1 => "stop-loss",
        2 => "take-profit",
        3 => "stop-loss and take-profit",
        _ => "none",
    };

    /// <summary>A protection change: the engine event, its leg mask and the mask's name.</summary>
    private sealed record ProtectionResult(PositionProtectionChangedEvent Change, int Mask, string MaskName);

    /// <summary>
    /// Takes a broadcast slot when the interval has passed since the last one; the slot is the
    /// last broadcast's time in ticks, claimed atomically.
    /// </summary>
    private static bool ShouldSampleQuoteBroadcast(ref long lastBroadcastTicks, TimeSpan interval)
    {
        var now = DateTime.UtcNow.Ticks;
        var last = Interlocked.Read(ref lastBroadcastTicks);
        return now - last >= interval.Ticks
            && Interlocked.CompareExchange(ref lastBroadcastTicks, now, last) == last;
    }

    /// <summary>Quotes are sampled more sparsely as sessions grow: 100 ms a session, 100 ms to 1 s.</summary>
    private static TimeSpan GetQuoteBroadcastInterval(int sessionCount)
        => TimeSpan.FromMilliseconds(Math.Clamp(100 * sessionCount, 100, 1000));

    // The open entries' sides, recovered deals and entry protection.

    /// <summary>An execution that arrives while the session recovers its broker state after a restart.</summary>
    private static bool IsRecoveringExecution(LiveSessionEntry session, ProtoOAExecutionEvent execution)
        => session.IsRecovering && execution.Deal is not null;

    /// <summary>The local order id that ends an order label after its last dash; null when that part is no positive number.</summary>
    private static long? ParseLabelOrderId(string? label)
    {
        if (string.IsNullOrWhiteSpace(label))
            return null;
        var tail = label[(label.LastIndexOf('-') + 1)..];
        return long.TryParse(tail, NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id > 0 ? id : null;
    }

    /// <summary>
    /// Reads an optional decimal parameter: absent gives true with has false; a value that is not
    /// a number gives false with the error set.
    /// </summary>
    private static bool GetDecimal(
        IReadOnlyDictionary<string, object> parameters, string name, out bool has, out decimal value, ref string? error)
    {
        has = false;
        value = 0m;
        if (!parameters.TryGetValue(name, out var raw) || raw is null)
            return true;
        if (!TryConvertParameter(raw, out value))
        {
            error = $"The parameter '{name}' is not a number.";
            return false;
        }

        has = true;
        return true;
    }

    // The fleet's status keys, account groups and flatten groups.

    /// <summary>The key the session's broker status is cached under: its account key.</summary>
    private string? GetStatusLookupKey(LiveSessionEntry session) => GetAccountKey(session);

    /// <summary>A simulated session has no broker connection, so broker status text is held back from it.</summary>
    private static bool IsStatusPrefixFiltered(LiveSessionEntry session) => IsSimulationSession(session);

    /// <summary>
    /// One of the two account modes (the live and the demo label), trimmed and lower-cased; a blank
    /// mode is null unless one is required, and any other mode is refused.
    /// </summary>
    private static string? NormalizeAccountMode(string? mode, bool required)
    {
        var normalized = mode?.Trim().ToLowerInvariant();
        if (normalized == Localization.Messages.ErrorText.dD() || normalized == Localization.Messages.ErrorText.dd())
            return normalized;
        if (string.IsNullOrEmpty(normalized) && !required)
            return null;
        throw new LiveFleetRequestException(400, Localization.Messages.ErrorText.amk(), $"Unknown account mode '{mode}'.");
    }

    /// <summary>Reads a session's positions and orders as they stand at each call.</summary>
    private static Func<LiveSessionEntry, (List<LivePositionDto>, List<LiveOrderDto>)> CreateOwnedItemsSelector()
        => session => (GetSessionLivePositions(session).ToList(), GetSortedOrders(session));

    /// <summary>The account of the owning session; its id when the session is gone or has no account.</summary>
    private string ResolveSessionAccount(string ownerSessionId)
        => TryGetSession(ownerSessionId, out var session) ? GetAccountKey(session) ?? ownerSessionId : ownerSessionId;

    /// <summary>The key of the flatten group that gathers the items no owner claims.</summary>
    private static class UnclaimedFlattenGroup
    {
        public const string Key = "shared";
    }

    /// <summary>The owner kind of items a session owns: the kind the order routes give.</summary>
    private static class SessionOwnerKind
    {
        public static string Name => Localization.Messages.dLA();
    }

    // Execution owners and the protection a position's owner holds at the broker.

    /// <summary>A session can have its broker protection resolved when it trades at a broker that reports protection orders.</summary>
    private static bool CanResolveProtection(LiveSessionEntry session)
        => TradesOnLiveBroker(session) && LiveBrokerCapabilities.Supports<ILiveBrokerProtectionOrderSource>(session.BrokerClient);

    /// <summary>A protection order not yet settled at the broker: no volume, or neither a stop nor a limit price.</summary>
    private static bool IsUnsettledProtectionOrder(LiveBrokerProtectionOrder order)
        => order.Volume <= 0 || (order.StopPrice is null && order.LimitPrice is null);

    /// <summary>The broker order ids of the session's active protection orders.</summary>
    private static HashSet<long> GetActiveProtectionSnapshot(LiveSessionEntry session) => new(session.ProtectionOrders.Keys);

    /// <summary>A session can own a broker position while it runs with an engine.</summary>
    private static bool IsEligibleOwner(LiveSessionEntry session)
        => session.Status == LiveSessionStatus.Running && session.Engine is not null;

    /// <summary>A session's state is settled when it is not recovering and no order of it is in flight.</summary>
    private static bool IsOwnerStateSettled(LiveSessionEntry session)
        => !session.IsRecovering && session.PendingOrders.IsEmpty;

    /// <summary>The route kind of a position whose owner cannot be told.</summary>
    private const string UnresolvedRouteStatus = "unresolved";

    /// <summary>Where a protection request comes from; a request from the session's own strategy resolves to its owner.</summary>
    private static class LiveBrokerRequestOriginKind
    {
        public const string LocalStrategy = "local-strategy";
    }

    /// <summary>The instrument identity quantity checks name when they refuse a volume off the broker's lot step.</summary>
    private static class ExecutionQuantityAudit
    {
        public const string BrokerLotStepValidation = "broker-lot-step-validation";
    }

    // Spot quotes into the currency graph, and the display refresh of a connection.

    /// <summary>The broker time of a spot, or now when the spot carries none.</summary>
    private static DateTime GetSpotTimestamp(ProtoOASpotEvent spot)
        => spot.HasTimestamp && spot.Timestamp > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(spot.Timestamp).UtcDateTime
            : DateTime.UtcNow;

    /// <summary>The sessions that feed the session's data (its approved data feeds).</summary>
    private static IEnumerable<LiveSessionEntry> GetLinkedSessions(LiveSessionEntry session)
        => session.ApprovedDataFeeds.Values.Where(feed => !ReferenceEquals(feed, session));

    /// <summary>The connection still serves the authority epoch the caller read.</summary>
    private static bool IsAuthorityEpochCurrent(PositionKey connection, long epoch)
        => !connection.AuthorityInvalidated && connection.AuthorityInvalidationEpoch == epoch;

    /// <summary>A connection is retired once the registry no longer holds it under its key.</summary>
    private bool IsConnectionRetired(PositionKey connection)
        => !sharedBrokerStates.TryGetValue(connection.Key, out var current) || !ReferenceEquals(current, connection);

    /// <summary>The display needs a refresh until a reconcile stands that no authority change has voided.</summary>
    private static bool NeedsDisplayRefresh(PositionKey connection)
        => connection.LastReconcile is null
            || connection.AuthorityInvalidated
            || connection.LastReconcileAuthorityEpoch != connection.AuthorityInvalidationEpoch;

    /// <summary>
    /// Asks the broker for the account's positions and orders and keeps them as the connection's
    /// last reconcile, unless its authority changed meanwhile; a failure is kept on the run, so
    /// retries wait.
    /// </summary>
    private async Task RunDisplayRefreshAsync(PositionKey connection, RefreshRun run)
    {
        var requestedAtUtc = DateTime.UtcNow;
        try
        {
            var reconcile = await connection.BrokerClient.ReconcileAsync(run.Cts.Token).ConfigureAwait(false);
            lock (connection.stateLock)
            {
                if (connection.AuthorityInvalidationEpoch != run.AuthorityInvalidationEpoch)
                    throw new InvalidOperationException($"The authority of broker connection {connection.Key} changed during its refresh.");
                connection.LastReconcile = reconcile;
                connection.LastReconcileStartedAtUtc = requestedAtUtc;
                connection.LastReconcileAtUtc = DateTime.UtcNow;
                connection.LastReconcileRequestCompletedAtUtc = connection.LastReconcileAtUtc;
                connection.LastReconcileAuthorityEpoch = run.AuthorityInvalidationEpoch;
            }
        }
        catch (Exception ex) when (ex is not ObjectDisposedException)
        {
            run.Failure = ex;
            Logger.LogDebug(ex, "The display refresh of broker connection {ConnectionKey} failed.", connection.Key);
        }
        finally
        {
            run.CompletedAtUtc = DateTime.UtcNow;
            run.Cts.Dispose();
        }
    }
}
