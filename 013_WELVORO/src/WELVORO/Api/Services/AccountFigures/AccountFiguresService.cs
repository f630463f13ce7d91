/*
 * Keeps one tracker per active account target, turns each tracker's computed figures into a
 * stamped snapshot and pushes updates through an injected delegate. ApplyGone reconciles the
 * active targets with the trackers in _states: it reuses, replaces or creates trackers and marks
 * missing ones as gone. Each tracker's Refresh asks its subclass whether work is due and runs at
 * most one refresh at a time. PublishAsync compares a text signature of the figures with the last
 * one, records the result in _latest, and pushes now, defers through PushPending, or skips.
 */
using System.Globalization;
using System.Text;
using WELVORO.Api.Models;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services.AccountFigures;

public sealed partial class AccountFiguresService : BackgroundService
{
    internal static readonly TimeSpan ShortDelay = TimeSpan.FromSeconds(1);
    internal static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(30);
    internal static readonly TimeSpan DayStartGrace = TimeSpan.FromSeconds(90);
    internal static readonly TimeSpan ShortReloadInterval = TimeSpan.FromMinutes(1);
    internal static readonly TimeSpan BackoffBase = TimeSpan.FromMinutes(2);
    /// <summary>
    /// A pushed balance version must stay ahead of the known version for this long, without a
    /// break, before BalanceChangeSettled reports true.
    /// </summary>
    internal static readonly TimeSpan BalanceChangeDebounce = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Connected accounts are pushed again at least this often, even when their signature has not
    /// changed.
    /// </summary>
    internal static readonly TimeSpan PushMinInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Figures whose AsOfUtc is older than this count as stale, which lets PublishAsync push once
    /// on the stale transition.
    /// </summary>
    private static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Pushes closer together than this are deferred through PushPending, except on the stale
    /// transition.
    /// </summary>
    internal static readonly TimeSpan PushCoalesce = TimeSpan.FromSeconds(1);
    internal static readonly TimeSpan HourlyRefresh = TimeSpan.FromHours(1);
    internal static readonly TimeSpan FullRefreshInterval = TimeSpan.FromMinutes(10);
    internal static readonly TimeSpan EquityHistoryInterval = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan SnapshotPollInterval = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(45);
    internal static readonly TimeSpan ShortPollInterval = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan SyncCheckInterval = TimeSpan.FromMinutes(2);
    internal static readonly TimeSpan SettleDelay = TimeSpan.FromSeconds(3);
    internal static readonly TimeSpan ReconnectPause = TimeSpan.FromSeconds(15);
    internal static readonly TimeSpan IdleCheckInterval = TimeSpan.FromMinutes(2);

    internal const int RetryLimit = 3;

    private readonly IAccountFiguresTargetSource _targets;
    private readonly AccountDayStartStore _openingStore;
    private readonly AccountDayStartStore _eventOpeningStore;
    /// <summary>
    /// Sends one update message per push; PublishAsync logs and swallows a failed send, so
    /// publishing goes on.
    /// </summary>
    private readonly Func<AccountFiguresUpdateWsMessage, Task> _push;
    private readonly ILogger _logger;
    private readonly TimeProvider _clock;

    private void ApplyGone(
        IReadOnlyList<AccountFiguresTarget> active,
        DateTime now)
    {
        // Blank keys are dropped, and keys that differ only in case keep the first target, so
        // "Acc1" and "ACC1" give one tracker.
        Dictionary<string, AccountFiguresTarget> activeByKey = active
            .Where(t => !string.IsNullOrWhiteSpace(t.AccountKey))
            .GroupBy(t => t.AccountKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        foreach ((string key, AccountFiguresTarget target) in activeByKey)
        {
            TrackerKind kind = ClassifyTarget(target);
            // A tracker is reused only while its kind still matches the target's classification;
            // if the kind changed, the old tracker is detached and a new one starts with fresh
            // state.
            if (_states.TryGetValue(key, out TrackerBase? existing) && existing.Kind == kind)
            {
                existing.UpdateTarget(target);
                continue;
            }

            existing?.Detach();
            // Any kind other than Connection or Values gets a ServiceTargetState.
            TrackerBase created = kind == TrackerKind.Connection
                ? new ConnectionTracker(this, target)
                : kind == TrackerKind.Values
                    ? new LiveTracker(this, target)
                    : new ServiceTargetState(this, target);
            created.UpdateTarget(target);
            _states[key] = created;
        }

        // The lookup is case-insensitive. GoneSinceUtc is set only on the first miss, so it keeps
        // the time the account disappeared and Detach runs once; gone trackers stay in _states.
        foreach (TrackerBase tracker in _states.Values)
        {
            if (!activeByKey.ContainsKey(tracker.AccountKey) && !tracker.GoneSinceUtc.HasValue)
            {
                tracker.GoneSinceUtc = now;
                tracker.Detach();
            }
        }
    }

    /// <summary>
    /// Joins every published field, including the Today, Week and Month blocks in that order, into
    /// one string that PublishAsync compares ordinally. AsOfUtc and UpdatedAtUtc are left out, so a
    /// newer timestamp alone does not count as a change.
    /// </summary>
    internal static string BuildSignature(AccountFiguresDto figures)
    {
        StringBuilder builder = new(512);
        AppendSignatureField(builder, figures.AccountKey);
        AppendSignatureField(builder, figures.Currency);
        AppendSignatureField(builder, figures.IsDemo);
        AppendSignatureField(builder, figures.Connected);
        AppendSignatureField(builder, figures.Balance);
        AppendSignatureField(builder, figures.Equity);
        AppendSignatureField(builder, figures.OpenPnl);
        AppendSignatureField(builder, figures.BalanceKind);
        AppendSignatureField(builder, figures.DayConvention);
        AppendSignatureField(builder, figures.Source);
        AppendSignatureField(builder, figures.OpenPositions);
        // Notes are joined with newlines so that a change in their content or order changes the
        // signature.
        AppendSignatureField(builder, string.Join('\n', figures.Notes));

        foreach (AccountPeriodFigureDto period in new[] { figures.Today, figures.Week, figures.Month })
        {
            AppendSignatureField(builder, period.StartUtc);
            AppendSignatureField(builder, period.Change);
            AppendSignatureField(builder, period.ChangePercent);
            AppendSignatureField(builder, period.ValueAtStart);
            AppendSignatureField(builder, period.CashFlowCount);
            AppendSignatureField(builder, period.ValueNow);
            AppendSignatureField(builder, period.ClosedNet);
            AppendSignatureField(builder, period.ClosedDeals);
            AppendSignatureField(builder, period.CashFlows);
            AppendSignatureField(builder, period.PositionsAtStart);
            AppendSignatureField(builder, period.OpenPnlChange);
            AppendSignatureField(builder, period.OpenPnlAtStart);
            AppendSignatureField(builder, period.OpenPnlAtStartSource);
            AppendSignatureField(builder, period.BalanceAtStart);
            AppendSignatureField(builder, period.Status);
            AppendSignatureField(builder, period.Reason);
            AppendSignatureField(builder, period.Source);
            AppendSignatureField(builder, string.Join('\n', period.Notes));
        }

        return builder.ToString();
    }

    private async Task PublishAsync(AccountFiguresDto figures, TrackerBase tracker, DateTime nowUtc)
    {
        string signature = BuildSignature(figures);
        // True only when connected figures are older than StaleAfter while the last pushed AsOf is
        // still within it: at 10:06, an AsOfUtc of 10:00 (6 min) and a pushed AsOf of 10:02 (4
        // min) give true.
        bool wentStale = figures.Connected
            && figures.AsOfUtc is DateTime asOf
            && nowUtc - asOf > StaleAfter
            && tracker.LastPushedAsOfUtc is DateTime pushedAsOf
            && nowUtc - pushedAsOf <= StaleAfter;
        bool changed = wentStale
            || !string.Equals(signature, tracker.LastSignature, StringComparison.Ordinal);
        if (changed)
        {
            // UpdatedAtUtc moves only on a real change, so the stamp shows when the content last
            // changed, not when it was last computed.
            tracker.LastSignature = signature;
            tracker.UpdatedAtUtc = nowUtc;
        }

        AccountFiguresDto stamped = WithUpdatedAt(figures, tracker.UpdatedAtUtc ?? nowUtc);
        // The latest snapshot is stored even when nothing is pushed, so readers of _latest see
        // current figures.
        _latest[tracker.AccountKey] = stamped;

        // A push is due on a change, on a deferred push from an earlier call, or as a heartbeat
        // for connected accounts once PushMinInterval has passed.
        bool push = changed
            || tracker.PushPending
            || (stamped.Connected && nowUtc - tracker.LastPushUtc >= PushMinInterval);
        if (!push) return;

        // With the last push at 12:00:00.4 and now 12:00:01.0, 0.6 s is below PushCoalesce, so the
        // push is only flagged and a later PublishAsync call sends it.
        if (!wentStale && nowUtc - tracker.LastPushUtc < PushCoalesce)
        {
            tracker.PushPending = true;
            return;
        }

        // The push state is recorded before the send, so a failed send is logged but not retried
        // through PushPending.
        tracker.PushPending = false;
        tracker.LastPushUtc = nowUtc;
        tracker.LastPushedAsOfUtc = stamped.AsOfUtc;

        try
        {
            await _push(new AccountFiguresUpdateWsMessage { Account = stamped }).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure except OutOfMemoryException is logged with the account key and
            // swallowed.
            _logger.LogWarning(ex, Localization.Messages.Ezf(), tracker.AccountKey);
        }
    }

    private abstract partial class TrackerBase
    {
        protected readonly AccountFiguresService service;
        /// <summary>
        /// Holds the single in-flight refresh; Refresh never starts a second one while this is
        /// still running.
        /// </summary>
        private Task? _refreshTask;
        private readonly string _accountKey;
        private readonly AccountDayConvention _convention;
        private AccountFiguresTarget _target;
        private DateTime? _goneSinceUtc;
        private string? _lastSignature;
        private DateTime? _updatedAtUtc;
        private DateTime? _lastPushedAsOfUtc;
        private bool _pushPending;
        private AccountFiguresDto? _figures;

        public abstract TrackerKind Kind { get; }

        protected abstract Func<Task>? CreateRefreshDelegate(DateTime nowUtc, bool force, CancellationToken cancellationToken);

        protected abstract AccountFiguresDto BuildFigures(DateTime nowUtc);

        /// <summary>
        /// Returns null for a gone tracker, when nothing is due, or when a refresh is running and
        /// force is false; a forced caller gets the running task to await instead.
        /// </summary>
        public Task? Refresh(DateTime nowUtc, bool force, CancellationToken cancellationToken)
        {
            if (GoneSinceUtc.HasValue) return null;

            Task? running = _refreshTask;
            if (running != null && !running.IsCompleted)
                return force ? _refreshTask : null;

            // The subclass decides what is due; null means there is no work for this call.
            Func<Task>? refresh = CreateRefreshDelegate(nowUtc, force, cancellationToken);
            if (refresh == null) return null;

            // The start is not cancellable, so a refresh once claimed always runs; the token is
            // handed to RunRefreshAsync instead.
            _refreshTask = Task.Run(() => RunRefreshAsync(refresh, cancellationToken), CancellationToken.None);
            return _refreshTask;
        }
    }

    private sealed partial class LiveTracker : TrackerBase
    {
        private readonly TimeSpan _recomputeInterval;
        private LiveBrokerAccountValues? _values;
        private DateTime? _valuesUtc;
        private DateTime? _lastRecomputeUtc;
        private DateTime? _lastBalanceUtc;
        private string? _valuesError;
        private DateTime? _lastValuesAttemptUtc;
        private DateTime? _dayOpenUtc;
        private decimal? _dayOpenValue;
        private (DateTime, decimal?)? _lastNavPoint;
        private IReadOnlyList<LiveBrokerEquityPoint>? _equityHistory;
        private DateTime? _historyCoveredUtc;
        private DateTime? _lastHistoryReloadUtc;
        private IReadOnlyList<LiveBrokerAccountCashFlow>? _cashFlows;
        private DateTime? _lastEquityReloadUtc;
        private DateTime? _cashFlowsUtc;
        private readonly bool _requiresConnection;
        private PricedStartsIndex? _pricedStarts;
        private Task? _fillHistoryTask;
        private DateTime? _lastFillHistoryAttemptUtc;
        private string? _fillHistoryError;
        private bool _fillHistoryDisabled;
        private DateTime? _fillHistoryLoadedUtc;
        private readonly Dictionary<AccountPeriod, AccountPeriodFigureDto> _periodFigures;
        private ILiveBrokerClient? _client;
        private EventHandler<ProtoOAExecutionEvent>? _executionHandler;

        /// <summary>
        /// A recompute is due when forced, when none has run yet, or once _recomputeInterval has
        /// passed since the last one.
        /// </summary>
        protected override Func<Task>? CreateRefreshDelegate(DateTime nowUtc, bool force, CancellationToken cancellationToken)
        {
            bool recompute = force
                || !_lastRecomputeUtc.HasValue
                || nowUtc - _lastRecomputeUtc.Value >= _recomputeInterval;
            AccountPeriodStarts starts = AccountPeriodCalendar.For(nowUtc, Convention);
            bool usesDailyNav = UsesDailyNav;
            AccountFiguresTarget target = Target;
            bool usesEquityHistory = UsesEquityHistory;

            bool reloadHistory;
            bool reloadEquity;
            // Each reload decision and the claim of its timestamp happen together under SyncRoot.
            lock (SyncRoot)
            {
                // History counts as before today when it was never loaded or its coverage ends
                // before today's start.
                bool historyBeforeToday = !_historyCoveredUtc.HasValue
                    || _historyCoveredUtc.Value < starts.DayStartUtc;

                // Needs equity history or daily NAV. Reloads when forced, first time, every
                // FullRefreshInterval, or while equity history misses today: at once if the last
                // reload predates the day start, else each ShortReloadInterval. Day start 00:00
                // and last reload 23:58 mean a reload at 00:00:30. Reading .Value is safe because
                // the !HasValue test short-circuits first.
                reloadHistory = (usesEquityHistory || usesDailyNav)
                    && (force
                        || !_lastHistoryReloadUtc.HasValue
                        || nowUtc - _lastHistoryReloadUtc.Value >= FullRefreshInterval
                        || (usesEquityHistory && historyBeforeToday
                            && (_lastHistoryReloadUtc.Value < starts.DayStartUtc
                                || nowUtc - _lastHistoryReloadUtc.Value >= ShortReloadInterval)));
                // The timestamp is claimed before the work runs, so a reload that fails waits for
                // the next due time.
                if (reloadHistory) _lastHistoryReloadUtc = nowUtc;

                reloadEquity = usesEquityHistory
                    && (force
                        || !_lastEquityReloadUtc.HasValue
                        || nowUtc - _lastEquityReloadUtc.Value >= EquityHistoryInterval);
                if (reloadEquity) _lastEquityReloadUtc = nowUtc;
            }

            // Fill-history scheduling runs on every call, even when no recompute or reload is due.
            ScheduleFillHistoryReload(target, nowUtc, starts, force, cancellationToken);

            if (!recompute && !reloadHistory && !reloadEquity) return null;
            if (recompute) _lastRecomputeUtc = nowUtc;

            // The target is captured now, so a later UpdateTarget does not change this run's
            // inputs.
            return () => ComputeAsync(target, recompute, reloadHistory, reloadEquity, cancellationToken);
        }

        /// <summary>
        /// Keys positions by SymbolId as an invariant string when it is positive, else by symbol
        /// name, and signs SELL volume negative: BUY 300 and SELL 100 on SymbolId 5 give "5" → 200.
        /// Null input gives null; an empty list gives an empty dictionary.
        /// </summary>
        private static Dictionary<string, long>? NetVolumesBySymbol(IReadOnlyList<AccountOpenPosition>? positions)
        {
            if (positions is null) return null;
            Dictionary<string, long> result = new(StringComparer.OrdinalIgnoreCase);
            foreach (AccountOpenPosition position in positions)
            {
                string key = position.SymbolId > 0
                    ? position.SymbolId.ToString(CultureInfo.InvariantCulture)
                    : position.Symbol;
                long volume = string.Equals(position.Side, "SELL", StringComparison.OrdinalIgnoreCase)
                    ? -position.Volume
                    : position.Volume;
                result[key] = result.GetValueOrDefault(key) + volume;
            }
            return result;
        }

        /// <summary>
        /// All-or-nothing: the first position with no matching contract sets unmatched to its
        /// symbol, or "#" plus its id, and the method returns null.
        /// </summary>
        private static List<AccountFillPosition>? AccountFillPositionsForTracker(
            IReadOnlyList<AccountOpenPosition>? positions,
            AccountFillHistory currentHistory,
            out string? unmatched)
        {
            unmatched = null;
            if (positions is null) return null;
            List<AccountFillPosition> result = new(positions.Count);
            foreach (AccountOpenPosition position in positions)
            {
                // A positive SymbolId that is not in Contracts falls back to a case-insensitive
                // search by symbol name.
                AccountFillContract? contract = position.SymbolId > 0
                    && currentHistory.Contracts.TryGetValue(position.SymbolId, out AccountFillContract? known)
                    ? known
                    : currentHistory.Contracts.Values.FirstOrDefault(
                        item => string.Equals(item.Symbol, position.Symbol, StringComparison.OrdinalIgnoreCase));
                if (contract is null)
                {
                    unmatched = !string.IsNullOrWhiteSpace(position.Symbol)
                        ? position.Symbol
                        : $"#{position.SymbolId}";
                    return null;
                }
                // Transport units become native units, with the divisor held at 1 or more: 150000
                // with 100 units per native gives 1500.
                decimal nativeVolume = position.Volume
                    / (decimal)Math.Max(1L, contract.TransportUnitsPerNative);
                result.Add(new AccountFillPosition(
                    contract.SymbolId,
                    contract.Symbol,
                    string.Equals(position.Side, "SELL", StringComparison.OrdinalIgnoreCase)
                        ? -nativeVolume
                        : nativeVolume,
                    position.CurrentPrice));
            }
            return result;
        }
    }

    private sealed partial class ConnectionTracker : TrackerBase
    {
        private ILiveBrokerClient? _client;
        private EventHandler<ProtoOAExecutionEvent>? _executionHandler;
        private EventHandler<ProtoOASpotEvent>? _spotHandler;
        private bool _reconnected;
        private bool _subscribed;
        private string? _lastError;
        private DateTime? _lastFullSyncUtc;
        private DateTime? _connectedAtUtc;
        private DateTime? _lastDayCheckUtc;
        private long _connectionGeneration;
        private bool _refreshRequested;
        private bool _disconnected;
        private DateTime? _lastDaySyncUtc;
        private bool _syncPending;
        private DateTime? _lastRetryUtc;
        private int _failureCount;
        private DateTime? _balanceChangeSeenUtc;
        private DateTime? _lastExecutionUtc;
        private DateTime? _lastSpotUtc;
        private DateTime? _lastHistoryUtc;
        private long _balanceVersion;
        private long _historyVersion;
        private long _dealVersion;

        /// <summary>
        /// True only after the target's pushed balance version has stayed above the known version
        /// for BalanceChangeDebounce. A missing version or a caught-up version resets the timer, so
        /// first seen at 12:00:00 gives false at 12:00:10 and true at 12:00:15.
        /// </summary>
        private bool BalanceChangeSettled(AccountFiguresTarget target, DateTime nowUtc)
        {
            if (target.PushedBalanceVersion is not long pushed
                || _accountValues.BalanceVersion is not long known
                || pushed <= known)
            {
                _balanceChangeSeenUtc = null;
                return false;
            }

            // ??= keeps the first sighting, so later calls measure from it instead of restarting
            // the debounce.
            _balanceChangeSeenUtc ??= nowUtc;
            return nowUtc - _balanceChangeSeenUtc.Value >= BalanceChangeDebounce;
        }
    }
}
