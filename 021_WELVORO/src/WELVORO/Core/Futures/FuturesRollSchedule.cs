using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace WELVORO.Core.Futures;

/// <summary>
/// Result of computing a roll schedule for one ROOT chart.
/// </summary>
/// <param name="Entries">
/// Segments of the schedule.
/// </param>
/// <param name="Warnings">
/// Non-fatal diagnostics produced while computing the schedule.
/// </param>
/// <param name="ModeUsed">
/// The roll mode the response was computed under.
/// </param>
public sealed record FuturesRollSchedule(
    IReadOnlyList<FuturesRollScheduleEntry> Entries,
    IReadOnlyList<string> Warnings,
    FuturesRollMode ModeUsed);
