using System.Collections.Concurrent;
using WELVORO.Api.Models;
using WELVORO.Core.Configuration;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Screener;
using WELVORO.Screener.Data;
using WELVORO.Screener.Models;

namespace WELVORO.Api.Services.Screener;

/// <summary>
/// Holds the screener sessions by id: creates them from a configuration, seeds and streams their
/// rows from the configured data source (stored local bars unless a live source is given), and
/// applies the runtime edits the screener routes ask for. Unknown ids throw
/// KeyNotFoundException, except where a method returns null or false for them.
/// </summary>
public sealed partial class ScreenerManager : IDisposable
{
    private readonly ConcurrentDictionary<string, ScreenerRuntime> _sessions = new(StringComparer.Ordinal);
    private readonly ScreenerDataSourceFactory _dataSources;
    private readonly ILogger<ScreenerManager> _logger;

    public ScreenerManager(WelvoroConfiguration configuration, ILoggerFactory loggerFactory)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        _logger = loggerFactory.CreateLogger<ScreenerManager>();
        _dataSources = new ScreenerDataSourceFactory(
            new FileDataLoader(configuration.DataFolder, loggerFactory.CreateLogger<FileDataLoader>(), null));
    }

    public string CreateSession(ScreenerConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        var id = "scr-" + Guid.NewGuid().ToString("N");
        _sessions[id] = new ScreenerRuntime(id, config);
        return id;
    }

    public List<ScreenerSessionSummary> ListSessions() =>
        _sessions.Values
            .OrderBy(static runtime => runtime.CreatedUtc)
            .Select(static runtime => runtime.ToSummary())
            .ToList();

    public bool TryGet(string id, out ScreenerRuntime screener) => _sessions.TryGetValue(id, out screener!);

    public ScreenerConfig? GetConfig(string id) => _sessions.TryGetValue(id, out var runtime) ? runtime.Session.ExportConfig() : null;

    /// <summary>
    /// Replaces the session's configuration with a fresh engine under the same id. A running
    /// session is restarted on the new configuration; its view state is kept.
    /// </summary>
    public async Task<ScreenerConfig?> ReplaceConfigAsync(string id, ScreenerConfig config)
    {
        if (!_sessions.TryGetValue(id, out var runtime)) return null;
        var wasRunning = runtime.Stop();
        runtime.Replace(config);
        if (wasRunning) await StartAsync(runtime).ConfigureAwait(false);
        return runtime.Session.ExportConfig();
    }

    public ScreenerViewState? UpdateView(string id, ScreenerViewRequest request) =>
        _sessions.TryGetValue(id, out var runtime) ? runtime.UpdateView(request) : null;

    public bool Remove(string id)
    {
        if (!_sessions.TryRemove(id, out var runtime)) return false;
        runtime.Stop();
        return true;
    }

    public void Delete(string id)
    {
        if (!Remove(id)) throw NotFound(id);
    }

    /// <summary>
    /// Seeds every row from the data source in the background, then subscribes each row to its
    /// bar stream. Starting a running session does nothing.
    /// </summary>
    public void Start(string id) => _ = StartAsync(Get(id));

    private Task StartAsync(ScreenerRuntime runtime)
    {
        var cancellation = runtime.BeginRun();
        if (cancellation is null) return Task.CompletedTask;
        return Task.Run(async () =>
        {
            var dataSource = _dataSources.Create(runtime.Session.ExportConfig());
            try
            {
                await runtime.Session.SeedAsync(dataSource, cancellation.Token).ConfigureAwait(false);
                runtime.Session.EvaluateAllRows();
                foreach (var row in runtime.Session.CurrentRows)
                {
                    var rowId = row.RowId;
                    var symbol = runtime.Session.GetSymbol(rowId);
                    if (symbol is null) continue;
                    runtime.AddSubscription(dataSource.SubscribeRow(
                        row,
                        symbol,
                        bar => runtime.Session.OnBar(rowId, bar),
                        tick => runtime.Session.OnTick(rowId, tick),
                        runtime.Session.GetEffectiveTimeframe(rowId)));
                }
                runtime.MarkRunning();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Screener session {ScreenerId} failed to start", runtime.Id);
                runtime.MarkFailed(ex.Message);
            }
        });
    }

    /// <summary>The session's status: Created, Starting, Running, Failed or Stopped.</summary>
    public string GetSnapshot(string id) => Get(id).Status;

    public ScreenerSnapshotWsMessage GetWsSnapshot(string id)
    {
        var runtime = Get(id);
        var rows = runtime.Session.BuildRows();
        var cells = runtime.Session.BuildAllCells();
        return new ScreenerSnapshotWsMessage
        {
            ScreenerId = id,
            Status = runtime.Status,
            Error = runtime.Error,
            Rows = OrderRows(rows, cells, runtime.SortKeys()),
            Cells = cells.ToList(),
            Sparklines = runtime.Session.BuildSparklines().ToList(),
            PassingRowIds = runtime.Session.GetPassingRowIds().ToList(),
        };
    }

    public Task<string> AddColumnAsync(string id, ScreenerColumnSpec column)
    {
        if (!Get(id).Session.AddColumn(column))
            throw new InvalidOperationException($"Column {column.Id} already exists.");
        return Task.FromResult(column.Id);
    }

    public void RemoveColumn(string id, string columnId) => Get(id).Session.RemoveColumn(columnId);

    public string AddGroup(string id, ScreenerGroupSpec group)
    {
        if (!Get(id).Session.AddGroup(group))
            throw new InvalidOperationException($"Group {group.GroupId} already exists.");
        return group.GroupId;
    }

    public string AddTextRow(string id, ScreenerTextRowSpec textRow)
    {
        if (!_sessions.TryGetValue(id, out var runtime))
            throw new InvalidOperationException($"Screener session {id} not found");
        if (!runtime.Session.AddTextRow(textRow))
            throw new InvalidOperationException($"Text row {textRow.Id} already exists.");
        return textRow.Id;
    }

    /// <summary>
    /// The entries list the grid top to bottom: a "group" entry opens a group and the rows after it
    /// belong to it until the next group; "text" entries are skipped; any other kind is a row.
    /// </summary>
    public void ApplyRowLayout(string id, IReadOnlyList<(string ItemId, string ItemKind)> entries)
    {
        var session = Get(id).Session;
        var rows = new List<(string Uid, string GroupId)>();
        var groupOrder = new List<string>();
        string groupId = string.Empty;
        foreach (var (itemId, itemKind) in entries)
        {
            if (string.Equals(itemKind, "group", StringComparison.OrdinalIgnoreCase))
            {
                groupId = itemId;
                groupOrder.Add(itemId);
            }
            else if (!string.Equals(itemKind, "text", StringComparison.OrdinalIgnoreCase))
            {
                rows.Add((itemId, groupId));
            }
        }
        session.ApplyRowLayout(rows, groupOrder);
    }

    public int RemoveRows(string id, IEnumerable<string> rowIds) => Get(id).Session.RemoveRows(rowIds).Count;

    public Task<ScreenerRowBarsResponse> GetRowChartBarsAsync(string id, string rowId, int limit, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var runtime = Get(id);
        if (limit < 1)
            return Task.FromResult(new ScreenerRowBarsResponse { Error = "limit must be at least 1." });
        var bars = runtime.Session.TryBuildHoverChartBars(rowId, limit);
        return Task.FromResult(bars is { } found
            ? new ScreenerRowBarsResponse { Bars = found.Bars.ToList() }
            : new ScreenerRowBarsResponse { Error = $"Row {rowId} not found." });
    }

    public void Dispose()
    {
        foreach (var runtime in _sessions.Values) runtime.Stop();
        _sessions.Clear();
    }

    /// <summary>
    /// Detail rows follow the sort keys; group and text rows keep their places, each detail row
    /// taking the next slot a detail row held.
    /// </summary>
    private static List<ScreenerRowRuntime> OrderRows(
        IReadOnlyList<ScreenerRowRuntime> rows, IReadOnlyList<ScreenerCellValue> cells, IReadOnlyList<ScreenerSortKey> sortKeys)
    {
        if (sortKeys.Count == 0) return rows.ToList();
        var values = cells.Where(static cell => cell.Raw.HasValue)
            .GroupBy(static cell => (cell.RowId, cell.ColumnId))
            .ToDictionary(static group => group.Key, static group => group.Last().Raw);
        var ordered = new Queue<string>(ScreenerRowOrderer.Order(
            rows, (rowId, columnId) => values.GetValueOrDefault((rowId, columnId)), sortKeys, string.Empty));
        var byId = rows.Where(static row => row.Kind == ScreenerRowKind.Data)
            .GroupBy(static row => row.RowId).ToDictionary(static group => group.Key, static group => group.First());
        return rows.Select(row => row.Kind == ScreenerRowKind.Data ? byId[ordered.Dequeue()] : row).ToList();
    }

    private ScreenerRuntime Get(string id) =>
        _sessions.TryGetValue(id, out var runtime) ? runtime : throw NotFound(id);

    private static KeyNotFoundException NotFound(string id) => new($"Screener session {id} not found");
}
