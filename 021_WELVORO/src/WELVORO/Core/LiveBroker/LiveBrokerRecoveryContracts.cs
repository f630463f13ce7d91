/*
 * Checks a request for historical bars of expired contracts before it is used. Validate takes the
 * root and then each need in order, and throws InvalidDataException at the first rule broken.
 * While it walks the needs, it adds up the time spans for each resolution. The summed spans are
 * then checked against the caps held in LiveBrokerExpiredContractHistoryLimits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace WELVORO.Core.LiveBroker;

public sealed class LiveBrokerExpiredContractHistoryRequest
{
    public string Root { get; init; }
    public List<LiveBrokerExpiredContractNeedDto> Needs { get; init; }

    public void Validate()
    {
        // Root is judged after trimming, so outer whitespace passes and does not count toward the
        // 16 characters, but any inner space or symbol fails; for example " ES " passes and "E S"
        // does not.
        if (string.IsNullOrWhiteSpace(Root)
            || Root.Trim().Any(character => !char.IsAsciiLetterOrDigit(character))
            || Root.Trim().Length > 16)
        {
            throw new InvalidDataException("The expired contract history request root is invalid.");
        }

        if (Needs is null || Needs.Count <= 0 || Needs.Count > LiveBrokerExpiredContractHistoryLimits.MaximumNeeds)
        {
            throw new InvalidDataException(string.Create(CultureInfo.InvariantCulture,
                $"An expired contract history request must contain 1 through {LiveBrokerExpiredContractHistoryLimits.MaximumNeeds} needs."));
        }

        // These are totals across all needs, so two minute needs of 1.5 days each add up to 3 days
        // and fail the 2-day cap, although each one alone would fit.
        var minuteSpan = TimeSpan.Zero;
        var dailySpan = TimeSpan.Zero;
        foreach (var need in Needs)
        {
            if (need is null || string.IsNullOrWhiteSpace(need.Contract)
                || need.Contract.Trim().Length > 32)
            {
                throw new InvalidDataException("The expired contract history request contains an invalid contract.");
            }

            // Each end must have DateTimeKind.Utc, so Local or Unspecified values are rejected
            // even when the clock time is right; an empty or reversed range is rejected too.
            if (need.FromUtc.Kind != DateTimeKind.Utc || need.UntilUtc.Kind != DateTimeKind.Utc
                || need.UntilUtc <= need.FromUtc)
            {
                throw new InvalidDataException("The expired contract history request contains an invalid contract.");
            }

            // A missing month becomes 0, which fails the range check; yyyymm 202403 gives month 3
            // and passes, while 202413 gives 13 and fails.
            var yearMonth = need.ContractMonth ?? 0;
            var regularMonth = yearMonth % 100;
            if (yearMonth < 190001 || yearMonth > 299912
                || regularMonth is < 1 or > 12)
            {
                throw new InvalidDataException("The expired contract history request contains an invalid contract.");
            }

            // The pattern match uses exact, case-sensitive string equality, so "Minute" or "DAILY"
            // is rejected.
            if (need.Resolution is not (LiveBrokerExpiredContractHistoryLimits.Minute
                or LiveBrokerExpiredContractHistoryLimits.Daily))
            {
                throw new InvalidDataException(
                    $"The expired contract history request resolution '{need.Resolution}' is not supported.");
            }

            var chunkSpan = need.UntilUtc - need.FromUtc;
            if (need.Resolution == LiveBrokerExpiredContractHistoryLimits.Minute)
            {
                minuteSpan += chunkSpan;
            }
            else
            {
                dailySpan += chunkSpan;
            }
        }

        if (minuteSpan > LiveBrokerExpiredContractHistoryLimits.MaximumMinuteSpan
            || dailySpan > LiveBrokerExpiredContractHistoryLimits.MaximumDailySpan)
        {
            throw new InvalidDataException("The expired contract history request span is too large.");
        }
    }
}

public sealed class LiveBrokerExpiredContractNeedDto
{
    public string Contract { get; init; }
    public string Resolution { get; init; }
    public DateTime FromUtc { get; init; }
    public DateTime UntilUtc { get; init; }
    public int? ContractMonth { get; init; }
}

public static class LiveBrokerExpiredContractHistoryLimits
{
    public const int MaximumNeeds = 16;
    public const int MaximumBars = 8192;
    public const string Minute = "minute";
    public const string Daily = "daily";
    /// <summary>
    /// These caps apply to the summed spans of all needs with that resolution, not to each need
    /// alone.
    /// </summary>
    public static readonly TimeSpan MaximumMinuteSpan = TimeSpan.FromDays(2);
    public static readonly TimeSpan MaximumDailySpan = TimeSpan.FromDays(1830);
}
