using WELVORO.Api.Models;
using WELVORO.Screener;
using WELVORO.Screener.Models;

namespace WELVORO.Api.Services.Screener;

/// <summary>
/// One screener session held by <see cref="ScreenerManager"/>: the engine, its run state, its
/// stream subscriptions, the last alert fired per rule and the client's view state.
/// </summary>
public sealed class ScreenerRuntime
{
    private readonly object _sync = new();
    private readonly List<IDisposable> _subscriptions = new();
    private readonly Dictionary<string, ScreenerAlertEvent> _lastAlerts = new(StringComparer.Ordinal);
    private CancellationTokenSource? _run;
    private ScreenerViewState _view = new("0");

    public ScreenerRuntime(string id, ScreenerConfig config)
    {
        Id = id;
        CreatedUtc = DateTime.UtcNow;
        Session = new ScreenerSession(config);
    }

    public string Id { get; }
    public DateTime CreatedUtc { get; }
    public ScreenerSession Session { get; private set; }
    public string Status { get; private set; } = "Created";
    public string? Error { get; private set; }

    internal void Replace(ScreenerConfig config)
    {
        lock (_sync)
        {
            Session = new ScreenerSession(config);
            _lastAlerts.Clear();
        }
    }

    /// <summary>Returns the run's token, or null when the session is already starting or running.</summary>
    internal CancellationTokenSource? BeginRun()
    {
        lock (_sync)
        {
            if (_run is not null) return null;
            _run = new CancellationTokenSource();
            Status = "Starting";
            Error = null;
            return _run;
        }
    }

    internal void AddSubscription(IDisposable subscription)
    {
        lock (_sync) _subscriptions.Add(subscription);
    }

    internal void MarkRunning()
    {
        lock (_sync) if (_run is not null) Status = "Running";
    }

    internal void MarkFailed(string error)
    {
        lock (_sync)
        {
            Status = "Failed";
            Error = error;
        }
    }

    /// <summary>Cancels the run and its subscriptions. Returns whether the session was running.</summary>
    internal bool Stop()
    {
        lock (_sync)
        {
            if (_run is null) return false;
            _run.Cancel();
            _run.Dispose();
            _run = null;
            foreach (var subscription in _subscriptions) subscription.Dispose();
            _subscriptions.Clear();
            Status = "Stopped";
            return true;
        }
    }

    public ScreenerSessionSummary ToSummary()
    {
        var config = Session.ExportConfig();
        return new ScreenerSessionSummary(Id, Status, CreatedUtc, config.Rows.Count, Session.GetPassingRowIds().Count, config.RefreshMode);
    }

    /// <summary>
    /// The view's column sort keys when it has any, else the configuration's sort column. Metric
    /// keys are not columns and are skipped.
    /// </summary>
    internal IReadOnlyList<ScreenerSortKey> SortKeys()
    {
        var view = BuildViewState();
        var keys = (view.SortKeys ?? [])
            .Where(static key => key.Kind == ScreenerSortKeyKind.Column && key.ColumnId is not null)
            .Select(static key => new ScreenerSortKey(
                key.ColumnId == "symbol" ? ScreenerRowOrderer.SymbolColumnId : key.ColumnId!,
                string.Equals(key.Direction, "asc", StringComparison.OrdinalIgnoreCase)))
            .ToList();
        var sort = Session.ExportConfig().Sort;
        if (keys.Count == 0 && sort.ColumnId is { } columnId)
            keys.Add(new ScreenerSortKey(columnId, sort.Direction == ScreenerSortDirection.Ascending));
        return keys;
    }

    public ScreenerViewState BuildViewState()
    {
        lock (_sync) return _view;
    }

    /// <summary>
    /// Applies the request over the current view. A change of sort keys raises ViewSortRevision;
    /// every update raises ViewRevision.
    /// </summary>
    internal ScreenerViewState UpdateView(ScreenerViewRequest request)
    {
        lock (_sync)
        {
            var sortKeys = request.SortKeys ?? _view.SortKeys;
            var sortChanged = !(sortKeys ?? []).SequenceEqual(_view.SortKeys ?? []);
            _view = new ScreenerViewState(
                (long.Parse(_view.ViewRevision, System.Globalization.CultureInfo.InvariantCulture) + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                _view.ViewSortRevision + (sortChanged ? 1 : 0),
                sortKeys,
                request.InterestedSlug ?? _view.InterestedSlug,
                request.InitialRenderCount ?? _view.InitialRenderCount,
                request.LoadMoreCount ?? _view.LoadMoreCount,
                request.Presentation ?? _view.Presentation);
            return _view;
        }
    }

    /// <summary>One slot per alert rule of the configuration, with the last alert it fired.</summary>
    public IReadOnlyList<ScreenerAlertSlot> GetAlertSlots()
    {
        lock (_sync)
        {
            foreach (var alert in Session.DrainAlerts()) _lastAlerts[alert.RuleId] = alert;
            return Session.ExportConfig().Alerts
                .Select(rule => new ScreenerAlertSlot(Id, rule, _lastAlerts.GetValueOrDefault(rule.Id)))
                .ToList();
        }
    }
}

/// <summary>An alert rule of a screener session and the last alert it fired, if any.</summary>
public sealed record ScreenerAlertSlot(string ScreenerId, AlertRule Rule, ScreenerAlertEvent? LastAlert)
{
    public ScreenerAlertWsMessage ToWsMessage() => new()
    {
        ScreenerId = ScreenerId,
        RuleId = Rule.Id,
        RowId = LastAlert?.RowId ?? Rule.RowId,
        Symbol = LastAlert?.Symbol,
        Severity = LastAlert?.Severity,
        Message = LastAlert?.Message ?? Rule.Message,
        FiredAtUtc = LastAlert?.FiredAtUtc,
    };
}
