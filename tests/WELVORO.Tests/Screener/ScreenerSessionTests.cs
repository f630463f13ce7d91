/*
 * Checks the screener's live pipeline: ticks fed to a ScreenerSession update quote columns, and
 * one kind of CriteriaClause drives row filtering, conditional formats and alerts. The helpers
 * build three things: a close-above clause comparing the live close column to a constant, USA rows
 * with no timeframe, and trade ticks some minutes after a fixed UTC day. The last tests call
 * ScreenerConditionalFormatter, ScreenerAlertEngine and ScreenerCriteriaEvaluator directly. They
 * use the Close record, which answers only the close column.
 */
using WELVORO.Core.Models;
using WELVORO.Screener;
using WELVORO.Screener.Models;
using Xunit;

namespace WELVORO.Tests.Screener;

public class ScreenerSessionTests
{
    /// <summary>
    /// UTC midnight, so tick times and the injected clocks share one kind.
    /// </summary>
    private static readonly DateTime Day = new(2024, 3, 5, 0, 0, 0, DateTimeKind.Utc);

    private static CriteriaClause CloseAbove(double level) => new()
    {
        Left = new CriteriaOperand { Kind = CriteriaOperandKinds.LiveField, ColumnId = "close" },
        Comparator = ScreenerComparator.GreaterThan,
        Right = new CriteriaOperand { Kind = CriteriaOperandKinds.Constant, Constant = level },
    };

    private static ScreenerRowSpec Row(string ticker) => new() { RowId = ticker, Symbol = ticker, Market = "USA", Timeframe = "" };

    /// <summary>A stored bar replayed as one trade at its close, the way the replay feed sends quotes.</summary>
    private static Tick Trade(string ticker, int minute, decimal price) => Tick.Trade(Symbol.Parse(ticker), Day.AddMinutes(minute), price, 1000);

    [Fact]
    public void ReplayedTradesDriveCriteriaSortFormatsAndAlerts()
    {
        var config = new ScreenerConfig
        {
            Name = "momentum",
            Columns = [new ScreenerColumnSpec { Id = "close", Kind = ScreenerColumnKind.Quote, QuoteField = ScreenerQuoteField.Close, Title = "Close" }],
            Rows = [Row("AAPL"), Row("MSFT")],
            Criteria = new ScreenerCriteria { Clauses = [CloseAbove(150)] },
            ConditionalFormats = [new ConditionalFormatRule { Id = "hot", Scope = ConditionalFormatScope.Row, Kind = ScreenerCellFormatKind.Solid, Condition = CloseAbove(150), Background = "#00ff00" }],
            Alerts = [new AlertRule { Id = "breakout", Scope = "global", Condition = CloseAbove(150), DebounceMs = 0 }],
        };
        // The injected clock fixes the time the session reads, independent of the machine clock.
        var session = new ScreenerSession(config, clock: () => Day.AddDays(3));

        session.OnTick("AAPL", Trade("AAPL", 0, 140m));
        session.OnTick("MSFT", Trade("MSFT", 0, 160m));
        // AAPL first trades at 140, failing the clause, then at 155.5; only its latest close
        // counts, so both rows pass.
        session.OnTick("AAPL", Trade("AAPL", 1, 155.5m));

        Assert.Equal(["AAPL", "MSFT"], session.GetPassingRowIds().Order());
        Assert.Equal(155.5m, session.GetRowColumnValue("AAPL", "close"));
        var cells = session.BuildAllCells().Where(cell => cell.ColumnId == "close").ToDictionary(cell => cell.RowId);
        // The close cell is rendered with two decimals, so 155.5 shows as "155.50".
        Assert.Equal("155.50", cells["AAPL"].Text);
        Assert.Equal("#00ff00", cells["AAPL"].FormatColor);
        // The layout puts MSFT first; true means it was applied, as BuildRows then confirms.
        Assert.True(session.ApplyRowLayout([("MSFT", ""), ("AAPL", "")]));
        Assert.Equal(["MSFT", "AAPL"], session.BuildRows().Select(row => row.RowId));
        // With DebounceMs 0 each row fires "breakout" once on passing 150; AAPL's earlier 140
        // fired nothing.
        var alerts = session.DrainAlerts();
        Assert.Equal(["AAPL", "MSFT"], alerts.Select(alert => alert.RowId).Order());
        Assert.All(alerts, alert => Assert.Equal("breakout", alert.RuleId));
    }

    [Fact]
    public void AnAddedColumnNeedsItsTimeframe()
    {
        var session = new ScreenerSession(new ScreenerConfig { Name = "added", Rows = [Row("AAPL")] }, clock: () => Day);
        session.OnTick("AAPL", Trade("AAPL", 0, 140m));
        var close = new ScreenerColumnSpec { Id = "close", Kind = ScreenerColumnKind.Quote, QuoteField = ScreenerQuoteField.Close, Title = "Close" };

        // A column without a timeframe is rejected; with "1m" it is accepted and filled from the
        // stored 140 trade.
        Assert.Throws<ArgumentException>(() => session.AddColumn(close));
        Assert.True(session.AddColumn(close with { Timeframe = "1m" }));
        Assert.Equal(140m, session.GetRowColumnValue("AAPL", "close"));
    }

    /// <summary>
    /// Stub row values: only the close column has a value, and no indicators.
    /// </summary>
    private sealed record Close(decimal? Value) : IScreenerRowValues
    {
        public decimal? GetColumnValue(string columnId) => columnId == "close" ? Value : null;
        public decimal? GetIndicatorValue(string indicatorType, IReadOnlyDictionary<string, double> parameters, string outputKey) => null;
    }

    [Fact]
    public void ACellRuleWithoutAColumnColoursTheCellBeingColoured()
    {
        var formatter = new ScreenerConditionalFormatter([new ConditionalFormatRule { Id = "any", Scope = ConditionalFormatScope.Cell, Kind = ScreenerCellFormatKind.Solid, Condition = CloseAbove(150), Background = "#ff0000" }]);

        // A cell-scoped rule with no column applies to whichever column is being resolved, here
        // "close".
        Assert.Equal("#ff0000", formatter.ResolveCellColor("close", new Close(160m), null));
        Assert.Null(formatter.ResolveCellColor("close", new Close(140m), null));
    }

    [Fact]
    public void CrossoverAlertFiresOnEachCrossingButNotWhileTheConditionHolds()
    {
        var now = Day;
        // The clock closure reads the local now, so advancing now moves the engine's time.
        var engine = new ScreenerAlertEngine([new AlertRule { Id = "up", Scope = "global", Condition = CloseAbove(150), DebounceMs = 60_000 }], () => now);
        // Fire evaluates the current close against the previous one and returns how many alerts
        // fired.
        int Fire(decimal close, decimal previous) => engine.Evaluate("AAPL", new Close(close), new Close(previous), Day).Count;

        // Trace of the sequence: 149→151 crosses and fires. Five minutes later 151→152 only holds
        // and 152→149 falls, so neither fires. Then 149→151 crosses again past the 60 s debounce
        // and fires. One second later a fall and a new crossing both stay silent inside the
        // debounce.
        Assert.Equal(1, Fire(151, 149));
        now = now.AddMinutes(5);
        Assert.Equal(0, Fire(152, 151));
        Assert.Equal(0, Fire(149, 152));
        Assert.Equal(1, Fire(151, 149));
        now = now.AddSeconds(1);
        Assert.Equal(0, Fire(149, 151));
        Assert.Equal(0, Fire(151, 149));
        // A missing close makes the clause false rather than throwing.
        Assert.False(ScreenerCriteriaEvaluator.Evaluate(CloseAbove(150), new Close(null), null));
    }
}
