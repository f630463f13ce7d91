/*
 * Holds the futures auto-roll settings of a backtest as text fields and a string map, which
 * BacktestRunManifest stores as FuturesAutoRoll.
 */
using System.Collections.Generic;

namespace WELVORO.Api.Models;

public sealed record BacktestFuturesAutoRollManifest(
    string AutoRoll,
    string LastSafeDayRule,
    string ExecutionTimes,
    string ExecutionTimeZone,
    string Source,
    string RequestValue,
    Dictionary<string, string> PlatformDefault,
    string Note);
