using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using Microsoft.Extensions.Logging;
using WELVORO.Api.Models;
using WELVORO.Core.LiveBroker;

namespace WELVORO.Api.Services.AccountFigures;

/// <summary>
/// The account figures service's constructor and run loop, the tracker registry, and the
/// trackers' own state and refresh runs. A target whose client reports its
/// account values is tracked from those values and the broker's daily equity history
/// (EquityHistoryPeriodCalculator); one with another client from the balance the broker pushes;
/// one with no client from what the target carries.
/// </summary>
public sealed partial class AccountFiguresService
{
    private readonly Dictionary<string, TrackerBase> _states = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, AccountFiguresDto> _latest = new(StringComparer.OrdinalIgnoreCase);

    public AccountFiguresService(
        IAccountFiguresTargetSource targets,
        Func<AccountFiguresUpdateWsMessage, Task> push,
        ILogger<AccountFiguresService> logger,
        TimeProvider? clock = null)
    {
        _targets = targets;
        _push = push;
        _logger = logger;
        _clock = clock ?? TimeProvider.System;
        _openingStore = new AccountDayStartStore();
        _eventOpeningStore = new AccountDayStartStore();
    }

    /// <summary>The latest figures of each tracked account, by account key.</summary>
    public IReadOnlyList<AccountFiguresDto> GetFigures() =>
        _latest.Values.OrderBy(figures => figures.AccountKey, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Every ShortPollInterval: syncs the trackers with the targets, refreshes the due ones and publishes each one's figures.</summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using PeriodicTimer timer = new(ShortPollInterval, _clock);
        do
        {
            DateTime now = _clock.GetUtcNow().UtcDateTime;
            ApplyGone(_targets.GetAccountFiguresTargets(), now);
            foreach (TrackerBase tracker in _states.Values.ToList())
            {
                if (tracker.GoneSinceUtc.HasValue)
                {
                    _states.Remove(tracker.AccountKey);
                    _latest.TryRemove(tracker.AccountKey, out _);
                    continue;
                }

                Task? refresh = tracker.Refresh(now, false, stoppingToken);
                if (refresh != null) await refresh.ConfigureAwait(false);
                await PublishAsync(tracker.Figures(now), tracker, now).ConfigureAwait(false);
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
    }

    private enum TrackerKind
    {
        Connection,
        Values,
        Service
    }

    /// <summary>A client that reports account values gets a values tracker; another client a connection tracker; none a target-state tracker.</summary>
    private static TrackerKind ClassifyTarget(AccountFiguresTarget target) =>
        target.BrokerClient is ILiveBrokerAccountValuesSource
            ? TrackerKind.Values
            : target.BrokerClient is not null ? TrackerKind.Connection : TrackerKind.Service;

    private static AccountFiguresDto WithUpdatedAt(AccountFiguresDto figures, DateTime updatedAtUtc) => new()
    {
        AccountKey = figures.AccountKey,
        Currency = figures.Currency,
        IsDemo = figures.IsDemo,
        Connected = figures.Connected,
        Balance = figures.Balance,
        Equity = figures.Equity,
        OpenPnl = figures.OpenPnl,
        BalanceKind = figures.BalanceKind,
        DayConvention = figures.DayConvention,
        Source = figures.Source,
        OpenPositions = figures.OpenPositions,
        Notes = figures.Notes,
        Today = figures.Today,
        Week = figures.Week,
        Month = figures.Month,
        AsOfUtc = figures.AsOfUtc,
        UpdatedAtUtc = updatedAtUtc,
    };

    /// <summary>One field in invariant form, a null as an empty field, each ended by a unit separator.</summary>
    private static void AppendSignatureField(StringBuilder builder, object? value) =>
        builder.Append(Convert.ToString(value, CultureInfo.InvariantCulture)).Append('\u001f');

    /// <summary>The figures of a target from what it carries: the pushed balance and its open positions, with loading periods.</summary>
    internal static AccountFiguresDto FromTarget(AccountFiguresTarget target, AccountDayConvention convention, decimal? balance, string? reason, DateTime nowUtc)
    {
        AccountPeriodStarts starts = AccountPeriodCalendar.For(nowUtc, convention);
        decimal? openPnl = AccountPeriodFigures.OpenPnlOf(target.Positions);
        return new AccountFiguresDto
        {
            AccountKey = target.AccountKey,
            Currency = target.Currency,
            IsDemo = target.IsDemo,
            Connected = target.IsConnected,
            Balance = balance,
            Equity = balance + openPnl,
            OpenPnl = openPnl,
            BalanceKind = "balance",
            DayConvention = convention.Kind,
            Source = target.BrokerId,
            OpenPositions = target.Positions?.Count,
            Today = AccountPeriodFigures.Loading(AccountPeriod.Today, starts.DayStartUtc, convention, reason),
            Week = AccountPeriodFigures.Loading(AccountPeriod.Week, starts.WeekStartUtc, convention, reason),
            Month = AccountPeriodFigures.Loading(AccountPeriod.Month, starts.MonthStartUtc, convention, reason),
            AsOfUtc = nowUtc,
        };
    }

    internal const string NoPeriodHistory = "The period history of this account is not yet read.";

    /// <summary>The opening values of the accounts' days (nothing reads one).</summary>
    private sealed class AccountDayStartStore;

    /// <summary>The priced period starts of the fill history (nothing builds one).</summary>
    private sealed class PricedStartsIndex;

    /// <summary>An account's fill history: the contracts of its symbols, by symbol id.</summary>
    private sealed record AccountFillHistory(IReadOnlyDictionary<long, AccountFillContract> Contracts);

    private abstract partial class TrackerBase
    {
        protected TrackerBase(AccountFiguresService service, AccountFiguresTarget target)
        {
            this.service = service;
            _accountKey = target.AccountKey;
            _target = target;
            _convention = AccountDayConvention.Server;
        }

        public string AccountKey => _accountKey;
        protected AccountDayConvention Convention => _convention;
        protected AccountFiguresTarget Target => Volatile.Read(ref _target);
        protected object SyncRoot { get; } = new();
        public DateTime? GoneSinceUtc { get => _goneSinceUtc; set => _goneSinceUtc = value; }
        public string? LastSignature { get => _lastSignature; set => _lastSignature = value; }
        public DateTime? UpdatedAtUtc { get => _updatedAtUtc; set => _updatedAtUtc = value; }
        public DateTime? LastPushedAsOfUtc { get => _lastPushedAsOfUtc; set => _lastPushedAsOfUtc = value; }
        public bool PushPending { get => _pushPending; set => _pushPending = value; }
        public DateTime LastPushUtc { get; set; } = DateTime.MinValue;

        public virtual void UpdateTarget(AccountFiguresTarget target) => Volatile.Write(ref _target, target);

        public virtual void Detach()
        {
        }

        /// <summary>The figures now, kept as the tracker's last.</summary>
        public AccountFiguresDto Figures(DateTime nowUtc) => _figures = BuildFigures(nowUtc);

        /// <summary>A refresh that fails is logged; the tracker keeps its last figures and tries again when next due.</summary>
        private async Task RunRefreshAsync(Func<Task> refresh, CancellationToken cancellationToken)
        {
            try
            {
                await refresh().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException && !cancellationToken.IsCancellationRequested)
            {
                service._logger.LogWarning(ex, "Account figures refresh failed for {AccountKey}.", AccountKey);
            }
        }
    }

    private sealed partial class LiveTracker
    {
        public LiveTracker(AccountFiguresService service, AccountFiguresTarget target)
            : base(service, target)
        {
            _recomputeInterval = SnapshotPollInterval;
            _periodFigures = new Dictionary<AccountPeriod, AccountPeriodFigureDto>();
            _requiresConnection = !target.UsesSimulatedClock;
        }

        public override TrackerKind Kind => TrackerKind.Values;

        /// <summary>The client reads the broker's daily equity and cash flows.</summary>
        private bool UsesEquityHistory => Target.BrokerClient is ILiveBrokerEquityHistorySource;

        /// <summary>Interactive Brokers accounts are measured on their daily NAV.</summary>
        private bool UsesDailyNav => Target.IsInteractiveBrokersTws;

        /// <summary>No broker client of this build reports its fills for the figures, so the fill history stays off.</summary>
        private void ScheduleFillHistoryReload(AccountFiguresTarget target, DateTime nowUtc, AccountPeriodStarts starts, bool force, CancellationToken cancellationToken)
        {
            if (_fillHistoryDisabled) return;
            _fillHistoryDisabled = true;
            _lastFillHistoryAttemptUtc = nowUtc;
            _fillHistoryError = "The broker reports no fill history for the account figures.";
        }

        /// <summary>Reads the account values, and the daily equity and cash flows since the month's start when due.</summary>
        private async Task ComputeAsync(AccountFiguresTarget target, bool recompute, bool reloadHistory, bool reloadEquity, CancellationToken cancellationToken)
        {
            DateTime now = service._clock.GetUtcNow().UtcDateTime;
            if (recompute && target.BrokerClient is ILiveBrokerAccountValuesSource valuesSource)
            {
                try
                {
                    LiveBrokerAccountValues values = await valuesSource.GetAccountValuesAsync(cancellationToken).ConfigureAwait(false);
                    lock (SyncRoot)
                    {
                        _values = values;
                        _valuesUtc = now;
                        _valuesError = null;
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    lock (SyncRoot) _valuesError = ex.Message;
                }
                _lastValuesAttemptUtc = now;
            }

            if ((reloadHistory || reloadEquity) && target.BrokerClient is ILiveBrokerEquityHistorySource history)
            {
                DateTime from = AccountPeriodCalendar.For(now, Convention).MonthStartUtc.AddDays(-1);
                IReadOnlyList<LiveBrokerEquityPoint> equity = await history.GetDailyEquityAsync(from, now, cancellationToken).ConfigureAwait(false);
                IReadOnlyList<LiveBrokerAccountCashFlow> cashFlows = await history.GetAccountCashFlowsAsync(from, now, cancellationToken).ConfigureAwait(false);
                lock (SyncRoot)
                {
                    _equityHistory = equity;
                    _cashFlows = cashFlows;
                    _historyCoveredUtc = now;
                    _cashFlowsUtc = now;
                }
            }
        }

        protected override AccountFiguresDto BuildFigures(DateTime nowUtc)
        {
            AccountFiguresTarget target = Target;
            LiveBrokerAccountValues? values;
            IReadOnlyList<LiveBrokerEquityPoint>? equity;
            IReadOnlyList<LiveBrokerAccountCashFlow>? cashFlows;
            lock (SyncRoot)
            {
                values = _values;
                equity = _equityHistory;
                cashFlows = _cashFlows;
            }

            if (values is null)
                return FromTarget(target, Convention, target.PushedBalance, _valuesError ?? NoPeriodHistory, nowUtc);

            AccountPeriodStarts starts = AccountPeriodCalendar.For(nowUtc, Convention);
            AccountFiguresResult result = EquityHistoryPeriodCalculator.Compute(
                values, equity, cashFlows, _historyCoveredUtc, target.BrokerId ?? target.AccountKey, starts, _valuesUtc);
            return new AccountFiguresDto
            {
                AccountKey = target.AccountKey,
                Currency = values.Currency ?? target.Currency,
                IsDemo = target.IsDemo,
                Connected = target.IsConnected || !_requiresConnection,
                Balance = result.Balance,
                Equity = result.Equity,
                OpenPnl = result.OpenPnl,
                BalanceKind = result.BalanceKind,
                DayConvention = Convention.Kind,
                Source = values.Source,
                OpenPositions = result.OpenPositions,
                Notes = result.Notes,
                Today = result.Today,
                Week = result.Week,
                Month = result.Month,
                AsOfUtc = values.AsOfUtc == default ? _valuesUtc : values.AsOfUtc,
            };
        }
    }

    private sealed partial class ConnectionTracker
    {
        /// <summary>The balance the tracker holds, with the broker's version of it.</summary>
        private (long? BalanceVersion, decimal? Balance) _accountValues;

        public ConnectionTracker(AccountFiguresService service, AccountFiguresTarget target)
            : base(service, target)
        {
            _accountValues = (target.PushedBalanceVersion, target.PushedBalance);
        }

        public override TrackerKind Kind => TrackerKind.Connection;

        /// <summary>A pushed balance is taken once it has settled (BalanceChangeSettled), or at once when forced.</summary>
        protected override Func<Task>? CreateRefreshDelegate(DateTime nowUtc, bool force, CancellationToken cancellationToken)
        {
            AccountFiguresTarget target = Target;
            if (!force && !BalanceChangeSettled(target, nowUtc))
                return null;

            return () =>
            {
                _accountValues = (target.PushedBalanceVersion, target.PushedBalance);
                _balanceChangeSeenUtc = null;
                return Task.CompletedTask;
            };
        }

        protected override AccountFiguresDto BuildFigures(DateTime nowUtc) =>
            FromTarget(Target, Convention, _accountValues.Balance, NoPeriodHistory, nowUtc);
    }

    /// <summary>A target with no broker client: its figures are what it carries.</summary>
    private sealed class ServiceTargetState(AccountFiguresService service, AccountFiguresTarget target) : TrackerBase(service, target)
    {
        public override TrackerKind Kind => TrackerKind.Service;

        protected override Func<Task>? CreateRefreshDelegate(DateTime nowUtc, bool force, CancellationToken cancellationToken) => null;

        protected override AccountFiguresDto BuildFigures(DateTime nowUtc) =>
            FromTarget(Target, Convention, Target.PushedBalance, NoPeriodHistory, nowUtc);
    }
}
