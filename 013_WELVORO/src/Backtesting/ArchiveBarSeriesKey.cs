/*
 * Positional record with value equality: two keys are equal only when all ten components, revision
 * included, match.
 */
using WELVORO.Core.Models;
using WELVORO.Data.Consolidation;

namespace Backtesting;

internal sealed record ArchiveBarSeriesKey(
    string Source,
    BarSeriesVariant Variant,
    Symbol Symbol,
    string Venue,
    Timeframe Timeframe,
    BarPeriodAlignment PeriodAlignment,
    DateTime StartUtc,
    DateTime EndUtc,
    DateTime AsOfUtc,
    int Revision);
