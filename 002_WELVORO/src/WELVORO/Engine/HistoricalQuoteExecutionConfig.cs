/*
 * Holds the settings for filling historical orders against quotes. By default it uses
 * runtime-quote mode with a 5-second quote age, fails the run when a quote is missing and rejects
 * the order when a quote is invalid. Validate throws the same ArgumentException for any bad
 * setting.
 */
using System;

namespace WELVORO.Engine;

public sealed record HistoricalQuoteExecutionConfig
{
    public const string EventQuoteMode = "TradeBarsWithEventQuoteExecution";
    public const string FailRunPolicy = "FailRun";
    public const string RejectOrderPolicy = "RejectOrder";
    public const decimal EventModeDefaultMaxQuoteGapSeconds = 60m;

    public string Mode { get; init; } = HistoricalExecutionModel.FillOnRuntimeQuote;
    public decimal MaxQuoteAgeSeconds { get; init; } = 5m;
    public decimal? MaxQuoteGapSeconds { get; init; }
    public string MissingQuotePolicy { get; init; } = FailRunPolicy;
    public string InvalidQuotePolicy { get; init; } = RejectOrderPolicy;

    /// <summary>
    /// An explicit gap is returned as is; otherwise only TradeBarsWithQuoteExecution mode gets the
    /// 60-second default, and every other mode gets null.
    /// </summary>
    public decimal? ResolveMaxQuoteGapSeconds()
    {
        if (MaxQuoteGapSeconds.HasValue)
        {
            return MaxQuoteGapSeconds;
        }

        return Mode == HistoricalExecutionModel.TradeBarsWithQuoteExecution
            ? EventModeDefaultMaxQuoteGapSeconds
            : null;
    }

    public void Validate()
    {
        var mode = Mode;
        var isKnownMode = mode == EventQuoteMode
            || mode == HistoricalExecutionModel.FillOnRuntimeQuote
            || mode == HistoricalExecutionModel.TradeBarsWithQuoteExecution;
        if (!isKnownMode || MaxQuoteAgeSeconds <= 0m)
        {
            throw new ArgumentException("QuoteExecution settings are not valid.");
        }

        var gap = MaxQuoteGapSeconds;
        // A set gap must be above zero and at most 86400 seconds, one day; null passes.
        if (gap.HasValue && (gap.Value <= 0m || gap.Value > 86400m))
        {
            throw new ArgumentException("QuoteExecution settings are not valid.");
        }

        // SkipOrderOnMissingQuote is accepted only with TradeBarsWithQuoteExecution mode, while
        // FailRun is accepted with any mode.
        var missingQuotePolicySupported = MissingQuotePolicy == FailRunPolicy
            || (MissingQuotePolicy == HistoricalExecutionModel.SkipOrderOnMissingQuote
                && Mode == HistoricalExecutionModel.TradeBarsWithQuoteExecution);
        if (!missingQuotePolicySupported)
        {
            throw new ArgumentException("QuoteExecution settings are not valid.");
        }

        if (InvalidQuotePolicy != RejectOrderPolicy)
        {
            throw new ArgumentException("QuoteExecution settings are not valid.");
        }
    }
}
