/*
 * Runs ScreenerManager against a temporary data folder. One test feeds trades into a session and
 * reads its snapshots before and after a view sort, then starts seeding from minute bars written
 * in the layout the file loader reads. The other test checks ScreenerConfigValidator against
 * unknown columns. The session is created, ticked, re-sorted and started in that order, and each
 * asserted state depends on the steps before it.
 */
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Api.Services.Screener;
using WELVORO.Core.Configuration;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Screener.Models;
using Xunit;

namespace WELVORO.Tests.ApiOpt;

public class ScreenerManagerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, and Dispose
    /// removes it.
    /// </summary>
    private readonly string _dataFolder = Directory.CreateTempSubdirectory("welvoro-screener-").FullName;

    public void Dispose() => Directory.Delete(_dataFolder, recursive: true);

    /// <summary>Minute bars in the AMMB layout the file loader reads: closes in cents, one bar a minute from 09:30.</summary>
    private void WriteMinuteBars(string ticker, params int[] closes)
    {
        var symbol = Symbol.Parse(ticker);
        var directory = DataPathResolver.GetDataDirectory(_dataFolder, symbol, Timeframe.Minute);
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, DataPathResolver.GetFileNameStem(symbol.Ticker, symbol.AssetClass) + ".ammb");
        using var writer = new BinaryWriter(File.Create(path), Encoding.UTF8);
        // The header values go out in the fixed order and widths the reader expects; a wrong width
        // shifts every bar after it.
        writer.Write("AMMB"u8.ToArray());
        writer.Write((ushort)2);
        writer.Write((uint)closes.Length);
        writer.Write(100u);
        writer.Write((ushort)3);
        writer.Write((byte)BinaryBarReader.BarType.Trade);
        writer.Write((byte)AmmbBarFileTimeframe.Minute);
        writer.Write(new byte[14]);
        writer.Write("UTC"u8.ToArray());
        for (var index = 0; index < closes.Length; index++)
        {
            writer.Write(20240305);
            // The time is in milliseconds from midnight: index 0 gives 570 × 60,000 = 34,200,000,
            // which is 09:30, and each index adds one minute.
            writer.Write((570 + index) * 60_000);
            foreach (var field in new[] { closes[index], closes[index] + 10, closes[index] - 10, closes[index], 100 })
                writer.Write(field);
        }
    }

    private static CriteriaClause Above(string columnId, double level) => new()
    {
        Left = new CriteriaOperand { Kind = CriteriaOperandKinds.LiveField, ColumnId = columnId },
        Comparator = ScreenerComparator.GreaterThan,
        Right = new CriteriaOperand { Kind = CriteriaOperandKinds.Constant, Constant = level },
    };

    /// <summary>
    /// Both clauses compare close with a constant; IBM at 90 clears 50 but not 100 and is left out,
    /// which shows every clause must hold.
    /// </summary>
    private static ScreenerConfig Config(params ScreenerRowSpec[] rows) => new()
    {
        Name = "two criteria",
        Columns = [new ScreenerColumnSpec { Id = "close", Kind = ScreenerColumnKind.Quote, QuoteField = ScreenerQuoteField.Close, Title = "Close" }],
        Rows = [.. rows],
        Criteria = new ScreenerCriteria { Clauses = [Above("close", 100), Above("close", 50)] },
        Sort = new ScreenerSortSpec { ColumnId = "close", Direction = ScreenerSortDirection.Descending },
    };

    private static ScreenerRowSpec Row(string ticker) => new() { RowId = ticker, Symbol = ticker, Market = "USA", Timeframe = "" };

    /// <summary>A trade at the given price, the way the replay feed sends quotes.</summary>
    private static Tick Trade(string ticker, decimal price) => Tick.Trade(Symbol.Parse(ticker), new DateTime(2024, 3, 5, 15, 30, 0, DateTimeKind.Utc), price, 100);

    [Fact]
    public async Task SessionRowsFollowTheConfiguredSortThenTheViewsSortKeys()
    {
        using var manager = new ScreenerManager(new WelvoroConfiguration { DataFolder = _dataFolder }, NullLoggerFactory.Instance);
        var id = manager.CreateSession(Config(Row("AAPL"), Row("MSFT"), Row("IBM")));
        Assert.True(manager.TryGet(id, out var screener));
        screener.Session.OnTick("AAPL", Trade("AAPL", 155.5m));
        screener.Session.OnTick("MSFT", Trade("MSFT", 420m));
        screener.Session.OnTick("IBM", Trade("IBM", 90m));

        var snapshot = manager.GetWsSnapshot(id);
        // The configured sort is close descending: 420, then 155.5, then 90.
        Assert.Equal(["MSFT", "AAPL", "IBM"], snapshot.Rows.Select(row => row.RowId));
        Assert.Equal(["AAPL", "MSFT"], snapshot.PassingRowIds.Order());

        var view = manager.UpdateView(id, new ScreenerViewRequest(SortKeys: [new ScreenerSortKeyRequest { ColumnId = "close", Direction = "asc" }]));
        // The first view update sets both revisions to 1, and the ascending key reverses the row
        // order.
        Assert.Equal(("1", 1L), (view!.ViewRevision, view.ViewSortRevision));
        Assert.Equal(["IBM", "AAPL", "MSFT"], manager.GetWsSnapshot(id).Rows.Select(row => row.RowId));

        // Seeding reads the stored bars through the data layer, which stops at its string table.
        WriteMinuteBars("AAPL", 14000, 15000, 15550);
        manager.Start(id);
        // Polls up to 100 times at 50 ms each, about five seconds, while the state still reads
        // Starting.
        for (var attempt = 0; attempt < 100 && manager.GetSnapshot(id) == "Starting"; attempt++)
            await Task.Delay(50);
        Assert.Equal("Failed", manager.GetSnapshot(id));
        Assert.True(manager.Remove(id));
        // Once the session is removed its id is unknown, and GetSnapshot throws
        // KeyNotFoundException.
        Assert.Throws<KeyNotFoundException>(() => manager.GetSnapshot(id));
    }

    [Fact]
    public void CriterionOnAnUnknownColumnIsRefused()
    {
        // The config has only the close column, so a clause on rsi cannot resolve.
        var config = Config(Row("AAPL")) with { Criteria = new ScreenerCriteria { Clauses = [Above("close", 1), Above("rsi", 70)] } };

        Assert.Equal("Criterion references unknown column 'rsi'.", ScreenerConfigValidator.Validate(config));
        Assert.Null(ScreenerConfigValidator.Validate(Config(Row("AAPL"))));
        Assert.Equal("Sort references unknown column 'volume'.",
            ScreenerConfigValidator.Validate(Config(Row("AAPL")) with { Sort = new ScreenerSortSpec { ColumnId = "volume" } }));
    }
}
