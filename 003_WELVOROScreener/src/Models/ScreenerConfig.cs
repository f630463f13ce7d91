using WELVORO.Core.Models;

namespace WELVORO.Screener.Models;

/// <summary>
/// Top-level screener configuration — the "recipe" for a screener tab.
///
/// Columns × Rows define the grid (matrix mode). Each cell is an
/// (instrument, indicatorSlot) pair. Alerts and conditional formatting
/// are evaluated per-cell per-tick.
///
/// Changing the screener's identity/layout bumps <see cref="Version"/>,
/// which forces a fresh per-tab streaming session.
/// </summary>
public sealed record ScreenerConfig
{
    /// <summary>Id the configuration is stored under; blank when it has none yet.</summary>
    public string? ScreenerId { get; init; }

    /// <summary>Human-readable screener name (e.g. "My Daily Watchlist").</summary>
    public required string Name { get; init; }

    /// <summary>Optional description shown in the Screener settings header.</summary>
    public string? Description { get; init; }

    /// <summary>Optional chart template pre-applied to candidate charts after instrument + timeframe.</summary>
    public string? OpenChartTemplateId { get; init; }

    /// <summary>
    /// Layout version. Incrementing this bumps the session fingerprint,
    /// causing the tab to tear down and rebuild its streaming session.
    /// </summary>
    public int Version { get; init; } = 1;

    // ── Column strip ────────────────────────────────────────────

    /// <summary>Ordered array of column definitions. Each cell evaluates all of these.</summary>
    public List<ScreenerColumnSpec> Columns { get; init; } = [];

    // ── Row strip ───────────────────────────────────────────────

    /// <summary>Ordered list of row definitions (instruments).</summary>
    public List<ScreenerRowSpec> Rows { get; init; } = [];

    // ── Group bands ─────────────────────────────────────────────

    /// <summary>Horizontal group bands over columns (top strip).</summary>
    public List<ScreenerGroupSpec> Groups { get; init; } = [];

    // ── Text strip / Timeframes ─────────────────────────────────

    /// <summary>
    /// Optional free-text rows with specific timeframes to overlay on the matrix.
    /// </summary>
    public List<ScreenerTextRowSpec> TextRows { get; init; } = [];


    // ── Criteria tree ───────────────────────────────────────────

    /// <summary>
    /// Root of the read-only criteria tree that selects the row universe
    /// dynamically (e.g. "where Status in [Open,Partial] and PnL change &gt;50%").
    /// Null when no criteria filter is configured.
    /// </summary>
    public ScreenerCriteria? Criteria { get; init; }


    // ── Conditional formatting ──────────────────────────────────

    /// <summary>Rules that paint cell backgrounds based on indicator values.</summary>
    public List<ConditionalFormatRule> ConditionalFormats { get; init; } = [];

    /// <summary>Alert rules evaluated per-cell per-tick.</summary>
    public List<AlertRule> Alerts { get; init; } = [];


    // ── Sort ────────────────────────────────────────────────────

    /// <summary>How to order rows in the grid.</summary>
    public ScreenerSortSpec Sort { get; init; } = new();

    // ── Color links ─────────────────────────────────────────────

    /// <summary>Color groups that link this screener to chart/panel color links.</summary>
    public List<ColorLinkSpec> ColorLinks { get; init; } = [];


    // ── Timeframe & Streaming ───────────────────────────────────

    /// <summary>Default timeframe cadence for all cells (e.g. "1d", "1h", "5m").</summary>
    public string DefaultTimeframe { get; init; } = "1d";

    /// <summary>When true, bar-close events update an incrementing last-price per cell and re-evaluate indicators.</summary>
    public bool LiveLastPrice { get; init; } = false;

    /// <summary>Streaming refresh mode: manual, loop, or replay.</summary>
    public ScreenerRefreshMode RefreshMode { get; init; }

    /// <summary>Replay speed multiplier (e.g. 1.0, 2.0, 5.0). Only used when <see cref="RefreshMode"/> is <see cref="ScreenerRefreshMode.Replay"/>.</summary>
    public double ReplaySpeed { get; init; } = 1.0;
}
