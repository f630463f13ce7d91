/*
 * Holds what an import reports: an immutable progress snapshot, plus mutable totals for each
 * contract and for the whole run. Callers set counters and append to the get-only lists, while
 * Rows and RowsPerSecond are computed on each read.
 */
using System;
using System.Collections.Generic;

namespace WELVORO.Data.OrderFlow.Import;

/// <summary>
/// Being a record, each progress update is a new instance rather than a change to a shared one.
/// </summary>
public sealed record NinjaTraderImportProgress(
    string Phase,
    long BytesRead,
    long TotalBytes,
    long Rows,
    int Part,
    int Parts,
    string Contract);

public sealed class NinjaTraderImportContractResult
{
    public required string Contract { get; init; }
    public required string Instrument { get; init; }
    public long Trades { get; set; }
    public long Volume { get; set; }
    public long BuyTrades { get; set; }
    public long SellTrades { get; set; }
    public long UnknownTrades { get; set; }
    public long BuyVolume { get; set; }
    public long SellVolume { get; set; }
    public long UnknownVolume { get; set; }
    public long TickRuleTrades { get; set; }
    public DateTime? FirstEventUtc { get; set; }
    public DateTime? LastEventUtc { get; set; }
    public DateTime WindowFromUtc { get; set; }
    public DateTime WindowToUtc { get; set; }
    public long DepthEvents { get; set; }
    public long BookResets { get; set; }
    public long BookInconsistencies { get; set; }
    public long DepthGaps { get; set; }
    public long Books { get; set; }
    public long TickFileRecords { get; set; }
    public long SecondFileRecords { get; set; }
    public long MinuteFileRecords { get; set; }
    public long SecondBarsWritten { get; set; }
    public long MinuteBarsWritten { get; set; }
    /// <summary>
    /// Get-only and starts empty, so files are added to this list rather than the list being
    /// replaced.
    /// </summary>
    public List<string> Files { get; } = [];
}

public sealed class NinjaTraderImportResult
{
    public required string ExportPath { get; init; }
    public required string Provider { get; init; }
    public bool DryRun { get; init; }
    public int Parts { get; set; }
    public long L1Rows { get; set; }
    public long L2Rows { get; set; }
    /// <summary>
    /// Computed on each read, so it follows later changes to L1Rows or L2Rows; for example, 300
    /// plus 700 gives 1,000.
    /// </summary>
    public long Rows => L1Rows + L2Rows;
    public long Bytes { get; set; }
    public double ElapsedSeconds { get; set; }
    /// <summary>
    /// Returns 0 when ElapsedSeconds is zero or negative rather than dividing; for example, 1,000
    /// rows over 4 seconds gives 250.
    /// </summary>
    public double RowsPerSecond => ElapsedSeconds > 0 ? Rows / ElapsedSeconds : 0.0;
    /// <summary>
    /// Nullable, so it stays null until a value is assigned.
    /// </summary>
    public bool? ValidationMatched { get; set; }
    public List<NinjaTraderImportContractResult> Contracts { get; } = [];
    public List<string> Warnings { get; } = [];
}
