/*
 * Runs simulations by starting WELVORO.Runner.dll under dotnet in a child process, then checks its
 * exit code, its console output and the CSV logs written to a fresh temp folder. Run passes the
 * simulation type, config path and log folder as arguments, and returns the exit code with stdout
 * and stderr joined. One test instead writes an xlsx workbook with the OpenXML SDK and reads it
 * back in process with ExcelConfigurationReader.
 */
using System.Diagnostics;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using welvoro.engine.com.agents.helpers;
using Xunit;

namespace WELVORO.Tests.Simulation;

/// <summary>
/// Each simulation runs in its own runner process, as a user starts it: the engine, the markets
/// and the loggers are process-wide singletons.
/// </summary>
public class RunnerTests
{
    /// <summary>
    /// The conf folder sits next to the test assembly, alongside the runner dll.
    /// </summary>
    private static readonly string Conf = Path.Combine(AppContext.BaseDirectory, "conf");

    private static (int ExitCode, string Output) Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "WELVORO.Runner.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Both streams are read concurrently before waiting; waiting first could stall if the
        // child filled one pipe's buffer.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        process.WaitForExit();
        return (process.ExitCode, output.Result + error.Result);
    }

    [Theory]
    [InlineData("UselessSim", "sim.xlsx", false)]
    [InlineData("TestMakerTaker", "sim.xlsx", true)]
    [InlineData("TestRandomTrader", "sim.xlsx", true)]
    [InlineData("TestMarketMaker", "sim.xlsx", true)]
    [InlineData("RunConfFromFile", "sim.xlsx", true)]
    [InlineData("GetConfFromDir", "", true)]
    public void SimulationRunsAndLogsTheAgentsTrades(string simulationType, string configFile, bool trades)
    {
        // A unique folder per run keeps log files from different runs apart.
        var logs = Path.Combine(Path.GetTempPath(), "welvoro-sim-" + Guid.NewGuid());
        var config = Path.Combine(Conf, configFile);

        var (exitCode, output) = Run(simulationType, config, logs);

        Assert.True(exitCode == 0, output);
        // On success the runner echoes its three arguments in the finish line.
        Assert.Contains($"Finished OK for {simulationType} {config} {logs}", output);
        if (trades)
        {
            var matched = Directory.GetFiles(logs, "*-MatchedOrders.csv");
            Assert.NotEmpty(matched);
            // Skip(1) drops the header, so at least one matched-orders file must hold a data row.
            Assert.Contains(matched, file => File.ReadLines(file).Skip(1).Any());
        }
    }

    [Fact]
    public void ALogFileThatCannotBeCreatedEndsItsLoggerAndNotTheRun()
    {
        var logs = Path.Combine(Path.GetTempPath(), "welvoro-sim-" + Guid.NewGuid());
        // A directory with the logger's file name makes that file impossible to create; the run
        // must still exit 0.
        Directory.CreateDirectory(Path.Combine(logs, "ABC_NYSE@1_Matching-MatchedOrders.csv"));
        var config = Path.Combine(Conf, "sim.xlsx");

        var (exitCode, output) = Run("TestRandomTrader", config, logs);

        Assert.True(exitCode == 0, output);
        Assert.Contains($"Finished OK for TestRandomTrader {config} {logs}", output);
    }

    [Fact]
    public void AMarketOrderFilledInSeveralPartsCompletesWithItsWholeQuantity()
    {
        var logs = Path.Combine(Path.GetTempPath(), "welvoro-sim-" + Guid.NewGuid());
        var config = Path.Combine(Conf, "sim.xlsx");

        var (exitCode, output) = Run("TestMarketMaker", config, logs);

        Assert.True(exitCode == 0, output);
        var completed = Directory.GetFiles(logs, "*-MarketOrders.csv")
            .SelectMany(file => File.ReadLines(file).Skip(1))
            .Select(line => line.Split(','))
            .Where(row => row[3] == "COMPLETE")
            .ToList();
        Assert.NotEmpty(completed);
        // For each COMPLETE row, column 6 must equal column 8, which is the whole-quantity check
        // the test name states.
        Assert.All(completed, row => Assert.Equal(row[6], row[8]));
    }

    [Fact]
    public void AnAgentBlockEndsAtTheBlankRowBeforeTheNextBlockOnItsSheet()
    {
        var path = Path.Combine(Path.GetTempPath(), "welvoro-conf-" + Guid.NewGuid() + ".xlsx");
        // Row 4 is left out, giving the blank row that ends the ScalperReversion block; the extra
        // "note" cell has no header.
        var rows = new (uint Index, string[] Values)[]
        {
            (1, ["ScalperReversion"]), (2, ["name", "lookback"]), (3, ["Scalper-0", "20", "note"]),
            (5, ["ZeroInfo"]), (6, ["name", "agentSymbols", "lookback"]), (7, ["ZeroInfo-0", "ABC", "20"]),
        };
        using (var document = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
        {
            var workbookPart = document.AddWorkbookPart();
            var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
            worksheetPart.Worksheet = new Worksheet(new SheetData(rows.Select(row => new Row(row.Values.Select(value =>
                new Cell { DataType = CellValues.String, CellValue = new CellValue(value) })) { RowIndex = row.Index })));
            workbookPart.Workbook = new Workbook(new Sheets(new Sheet { Id = workbookPart.GetIdOfPart(worksheetPart), SheetId = 1, Name = "Agents" }));
        }

        var configurations = new ExcelConfigurationReader(path).GetAgentConfigurationList("ScalperReversion");

        var configuration = Assert.Single(configurations);
        // Only name and lookback are kept: the headerless "note" is dropped and the ZeroInfo block
        // is not read.
        Assert.Equal(new Dictionary<string, string> { ["name"] = "Scalper-0", ["lookback"] = "20" }, configuration);
    }

    [Theory]
    [InlineData("NoSuchSimulation", "sim.xlsx", "Unknown SimulationType")]
    [InlineData("RunConfFromFile", "missing.xlsx", "missing.xlsx not found")]
    public void BadArgumentsExitWithMinusOneAndTheReason(string simulationType, string configFile, string reason)
    {
        var (exitCode, output) = Run(simulationType, Path.Combine(Conf, configFile), Path.GetTempPath());

        // The expected 255 is the runner's -1 exit as the parent sees it when only the low byte of
        // the status is kept.
        Assert.Equal(255, exitCode);
        Assert.Contains(reason, output);
    }
}
