namespace Backtesting;

/// <summary>Which prices a cached bar series holds: as traded, or adjusted for corporate actions.</summary>
internal enum BarSeriesVariant
{
    Raw,
    Adjusted,
}
