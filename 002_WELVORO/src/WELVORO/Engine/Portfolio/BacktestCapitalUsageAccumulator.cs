/*
 * Accumulates equity drawdown and used-margin statistics for a backtest from a chronological
 * stream of samples, then summarises them in a metrics object. The constructor seeds every peak,
 * trough and timestamp with the starting equity and time. RecordSample and RecordUsedMargin then
 * advance the shared last-sample time, and GetMetrics must be called with exactly that time.
 * Margin is integrated as a step function, so each interval is weighted by the margin recorded at
 * its start. Reasons collected by MarkIncomplete are reported alongside the figures.
 */
using WELVORO.Engine;

namespace WELVORO.Engine.Portfolio;

/// <summary>
/// Builds historical equity and used-margin statistics from sparse account
/// updates. Between two samples nothing is projected into the future: each
/// recorded value is assumed to hold from its timestamp until the next one.
/// </summary>
internal sealed class BacktestCapitalUsageAccumulator
{
    /// <summary>
    /// Equals 365.2425 days of 86400 seconds each, and is used to scale net profit to one year.
    /// </summary>
    private const decimal SecondsPerGregorianYear = 31556952m;

    private readonly string? _currency;
    private readonly DateTime _startUtc;
    private readonly decimal _startWalletBalance;
    /// <summary>
    /// Ordinal sorted set, so repeated reasons collapse and the reported order is stable.
    /// </summary>
    private readonly SortedSet<string> _incompleteReasons = new(StringComparer.Ordinal);

    private DateTime _lastUtc;
    private DateTime _peakEquityUtc;
    private DateTime _maxDrawdownPeakUtc;
    private DateTime _maxDrawdownTroughUtc;
    private DateTime _peakMarginUtc;
    private decimal _currentWalletBalance;
    private decimal _peakEquity;
    private decimal _maxDrawdownPeakEquity;
    private decimal _maxDrawdown;
    private decimal _maxDrawdownTroughEquity;
    private decimal _latestUsedMargin;
    private decimal _peakUsedMargin;
    /// <summary>
    /// Sum of used margin times elapsed seconds; for example, margin 100 held for 60 s adds 6000.
    /// </summary>
    private decimal _marginTimeIntegral;

    public BacktestCapitalUsageAccumulator(string currency, DateTime startUtc, decimal initialEquity)
    {
        if (string.IsNullOrWhiteSpace(currency))
            throw new ArgumentException("A reporting currency is required.", nameof(currency));

        ValidateTimestamp(startUtc);

        _currency = currency;
        _startUtc = startUtc;
        _lastUtc = startUtc;
        _startWalletBalance = initialEquity;
        _currentWalletBalance = initialEquity;
        _peakEquity = initialEquity;
        _maxDrawdownPeakEquity = initialEquity;
        _maxDrawdownTroughEquity = initialEquity;
        _peakEquityUtc = startUtc;
        _maxDrawdownPeakUtc = startUtc;
        _maxDrawdownTroughUtc = startUtc;
        _peakMarginUtc = startUtc;
    }

    public DateTime LastUtc => _lastUtc;

    public void RecordSample(DateTime timestampUtc, decimal equity, decimal usedMargin)
    {
        // Margin is recorded first, so timestamp validation and the ordering check run before any
        // equity state changes, and a rejected sample leaves the drawdown fields untouched.
        RecordUsedMargin(timestampUtc, usedMargin);
        _currentWalletBalance = equity;

        if (equity > _peakEquity)
        {
            _peakEquity = equity;
            _peakEquityUtc = timestampUtc;
        }

        // Drawdown is measured against the running peak, including this sample; a peak of 1000 and
        // equity of 850 gives 150.
        decimal drawdown = _peakEquity - equity;
        if (drawdown > _maxDrawdown)
        {
            _maxDrawdown = drawdown;
            _maxDrawdownTroughEquity = equity;
            _maxDrawdownPeakEquity = _peakEquity;
            // The peak time is taken from _peakEquityUtc, not timestampUtc, because the peak may
            // be earlier, so the peak and trough pair describes one episode.
            _maxDrawdownPeakUtc = _peakEquityUtc;
            _maxDrawdownTroughUtc = timestampUtc;
        }
    }

    public void RecordUsedMargin(DateTime timestampUtc, decimal usedMargin)
    {
        ValidateTimestamp(timestampUtc);

        // Equal timestamps are allowed; they add nothing to the integral and only replace the
        // latest margin.
        if (timestampUtc < _lastUtc)
            throw new InvalidDataException("Capital samples must be ordered chronologically.");

        if (usedMargin < 0m)
            throw new InvalidOperationException("Used margin cannot be negative.");

        // The previous margin, not the new one, is weighted by the elapsed interval: margin 200 at
        // 10:00:00 followed by a sample at 10:00:30 adds 200 × 30 = 6000.
        _marginTimeIntegral += _latestUsedMargin * TimestampDifferenceInSeconds(timestampUtc - _lastUtc);
        _lastUtc = timestampUtc;

        _latestUsedMargin = usedMargin;
        // Only a strictly greater value moves the peak, so ties keep the earliest peak time.
        if (usedMargin <= _peakUsedMargin)
            return;

        _peakUsedMargin = usedMargin;
        _peakMarginUtc = timestampUtc;
    }

    public BacktestCapitalUsageMetrics GetMetrics(DateTime runEndUtc, bool requestedIntervalComplete)
    {
        ValidateTimestamp(runEndUtc);

        // Because the end must equal the last sample, the integral covers exactly start to end and
        // no trailing interval is added.
        if (runEndUtc != _lastUtc)
            throw new InvalidOperationException("Run end must be the timestamp of the last recorded market/account sample.");

        decimal durationSeconds = TimestampDifferenceInSeconds(runEndUtc - _startUtc);
        decimal netProfitMoney = _currentWalletBalance - _startWalletBalance;
        // A zero duration gives null instead of dividing by zero. Profit of 500 over 15778476 s
        // (half a year) annualises to 1000.
        decimal? annualisedNetProfitMoney = durationSeconds <= 0m
            ? null
            : netProfitMoney * SecondsPerGregorianYear / durationSeconds;

        return new BacktestCapitalUsageMetrics
        {
            ReportingCurrency = _currency!,
            StartUtc = _startUtc,
            EndUtc = runEndUtc,
            DurationSeconds = durationSeconds,
            NetProfitMoney = netProfitMoney,
            AnnualisedNetProfitMoney = annualisedNetProfitMoney,
            MaxEquityDrawdownMoney = _maxDrawdown,
            MaxDrawdownPeakUtc = _maxDrawdownPeakUtc,
            MaxDrawdownPeakEquity = _maxDrawdownPeakEquity,
            MaxDrawdownTroughUtc = _maxDrawdownTroughUtc,
            MaxDrawdownTroughEquity = _maxDrawdownTroughEquity,
            PeakUsedMarginMoney = _peakUsedMargin,
            PeakMarginUtc = _peakMarginUtc,
            MarginTimeIntegralMoneySeconds = _marginTimeIntegral,
            TimeWeightedAverageUsedMarginMoney = durationSeconds <= 0m
                ? null
                : _marginTimeIntegral / durationSeconds,
            AnnualisedProfitToMaxDrawdownRatio = BacktestCapitalUsageMetrics.CalculateDrawdownRatio(
                annualisedNetProfitMoney,
                _maxDrawdown),
            MeasurementComplete = _incompleteReasons.Count == 0,
            IncompleteReasons = _incompleteReasons.ToArray(),
            RequestedIntervalComplete = requestedIntervalComplete,
        };
    }

    private static decimal TimestampDifferenceInSeconds(TimeSpan difference)
        => (decimal)difference.Ticks / TimeSpan.TicksPerSecond;

    private static void ValidateTimestamp(DateTime timestampUtc)
    {
        // Rejects the default DateTime and any Local or Unspecified kind, so every comparison is
        // between UTC values.
        if (timestampUtc == default || timestampUtc.Kind != DateTimeKind.Utc)
            throw new ArgumentException("A valid UTC sample timestamp is required.", nameof(timestampUtc));
    }

    /// <summary>
    /// Marks the measurement as incomplete for the given reason.
    /// </summary>
    public void MarkIncomplete(string reason)
    {
        if (string.IsNullOrWhiteSpace(reason))
            throw new ArgumentException("An incomplete-measurement reason is required.", nameof(reason));

        // Adding a reason that is already present changes nothing.
        _incompleteReasons.Add(reason);
    }
}
