using WELVORO.Core.Models;
using System;
using System.Collections.Generic;

namespace WELVORO.Engine.Portfolio;

/// <summary>
/// Represents the swap configuration and rate metadata for a single trading symbol.
/// </summary>
public sealed record SwapSymbolSettings
{
    /// <summary>
    /// Gets the unique identifier associated with this symbol.
    /// </summary>
    public required long SymbolId { get; init; }

    /// <summary>
    /// Gets the normalized symbol name.
    /// </summary>
    public required string Symbol { get; init; }

    /// <summary>
    /// Gets the long-position swap rate for one swap period.
    /// </summary>
    public required decimal LongRate { get; init; }

    /// <summary>
    /// Gets the short-position swap rate for one swap period.
    /// </summary>
    public required decimal ShortRate { get; init; }

    /// <summary>
    /// Gets the swap calculation method.
    /// </summary>
    public required SwapCalculationType CalculationType { get; init; }

    /// <summary>
    /// Gets the weekday that receives the triple-swap multiplier, or
    /// <see langword="null"/> when no triple-swap day is configured.
    /// </summary>
    public required DayOfWeek? TripleSwapDay { get; init; }

    /// <summary>
    /// Gets the number of hours between two swap rollovers.
    /// </summary>
    public required int SwapPeriodHours { get; init; }

    /// <summary>
    /// Gets the UTC swap rollover time expressed as minutes since midnight.
    /// </summary>
    public required int SwapTimeMinutesUtc { get; init; }

    /// <summary>
    /// Gets the number of initial holding periods excluded from swap calculation.
    /// </summary>
    public required int SkipSwapPeriods { get; init; }

    /// <summary>
    /// Gets a value indicating whether swap should be charged during weekend
    /// rollovers instead of skipping them.
    /// </summary>
    public required bool ChargeSwapAtWeekends { get; init; }

    /// <summary>
    /// Gets the UTC swap rollover time.
    /// </summary>
    public TimeSpan SwapTimeUtc => TimeSpan.FromMinutes(SwapTimeMinutesUtc);

    /// <summary>
    /// Enumerates swap rollover timestamps whose values are greater than the
    /// supplied exclusive lower bound and less than or equal to the supplied
    /// inclusive upper bound.
    /// </summary>
    /// <param name="startExclusiveUtc">
    /// Exclusive UTC lower bound for returned rollover timestamps.
    /// </param>
    /// <param name="endInclusiveUtc">
    /// Inclusive UTC upper bound for returned rollover timestamps.
    /// </param>
    /// <returns>
    /// The rollover timestamps ordered from oldest to newest. The result is
    /// empty when <paramref name="endInclusiveUtc"/> is earlier than or equal
    /// to <paramref name="startExclusiveUtc"/>.
    /// </returns>
    public IEnumerable<DateTime> EnumerateRollovers(
        DateTime startExclusiveUtc,
        DateTime endInclusiveUtc)
    {
        // An iterator body runs only on the first MoveNext, so a non-UTC argument throws then, not
        // when this method is called.
        ThrowIfNotUtc(startExclusiveUtc, nameof(startExclusiveUtc));
        ThrowIfNotUtc(endInclusiveUtc, nameof(endInclusiveUtc));

        if (endInclusiveUtc <= startExclusiveUtc)
        {
            yield break;
        }

        TimeSpan swapTime = TimeSpan.FromMinutes(
            SwapTimeMinutesUtc);
        long startTicks = startExclusiveUtc.Ticks;
        long endTicks = endInclusiveUtc.Ticks;
        long swapTimeTicks = swapTime.Ticks;
        long periodTicks = TimeSpan.FromHours(
            SwapPeriodHours).Ticks;

        // Overflow throws OverflowException instead of wrapping into a wrong rollover time.
        checked
        {
            // Rollovers sit at swapTime + k * period ticks, counted from DateTime tick zero. This
            // gives the first k whose rollover is strictly after the start. Example: a 24 h
            // period, 22:00 swap and a 23:00 start give the next day's 22:00. A start of exactly
            // 22:00 also skips to the next day.
            long firstPossibleDay = FloorDivide(
                startTicks - swapTimeTicks,
                periodTicks) + 1L;

            long rolloverTicks = swapTimeTicks +
                firstPossibleDay * periodTicks;

            while (rolloverTicks <= endTicks)
            {
                yield return new DateTime(
                    rolloverTicks,
                    DateTimeKind.Utc);

                // Stops before the next addition would pass DateTime.MaxValue, which the DateTime
                // constructor would reject.
                if (rolloverTicks > DateTime.MaxValue.Ticks - periodTicks)
                {
                    yield break;
                }

                rolloverTicks += periodTicks;
            }
        }
    }

    /// <summary>
    /// Counts the swap rollovers that occur in the half-open interval
    /// <c>(entryTimeUtc, rolloverTimeUtc]</c>.
    /// </summary>
    /// <param name="entryTimeUtc">
    /// The UTC trade entry timestamp.
    /// </param>
    /// <param name="rolloverTimeUtc">
    /// The UTC timestamp representing the evaluated swap rollover.
    /// </param>
    /// <returns>
    /// The number of swap rollovers between the entry timestamp and the
    /// evaluated rollover timestamp.
    /// </returns>
    public long CountPeriodsAfterEntry(
        DateTime entryTimeUtc,
        DateTime rolloverTimeUtc)
    {
        ThrowIfNotUtc(entryTimeUtc, nameof(entryTimeUtc));
        ThrowIfNotUtc(rolloverTimeUtc, nameof(rolloverTimeUtc));

        if (rolloverTimeUtc <= entryTimeUtc)
        {
            return 0L;
        }

        TimeSpan swapTime = TimeSpan.FromMinutes(SwapTimeMinutesUtc);
        long swapTimeTicks = swapTime.Ticks;
        long periodTicks = TimeSpan.FromHours(SwapPeriodHours).Ticks;

        // With a non-positive SwapPeriodHours this division fails or gives wrong results; a zero
        // period throws DivideByZeroException.
        long firstPeriodAfterEntry = checked(FloorDivide(
            entryTimeUtc.Ticks - swapTimeTicks,
            periodTicks) + 1L);

        // Last k whose rollover is at or before rolloverTimeUtc. Example: a 22:00 daily swap,
        // entry Monday 10:00 and rollover Wednesday 22:00 count 3. Weekend rollovers are counted
        // too; only GetMultiplier treats them differently.
        long firstPeriodAtOrBeforeRollover = FloorDivide(
            rolloverTimeUtc.Ticks - swapTimeTicks,
            periodTicks);

        return Math.Max(
            0L,
            checked(firstPeriodAtOrBeforeRollover -
            firstPeriodAfterEntry +
            1L));
    }

    /// <summary>
    /// Gets the swap rate for the supplied trade direction.
    /// </summary>
    /// <param name="direction">
    /// The position direction.
    /// </param>
    /// <returns>
    /// The configured long or short swap rate.
    /// </returns>
    public decimal GetRate(TradeDirection direction)
    {
        // Any direction other than Long gets ShortRate.
        return direction == TradeDirection.Long
            ? LongRate
            : ShortRate;
    }

    /// <summary>
    /// Gets the multiplier applied to swap charged during the supplied
    /// rollover day.
    /// </summary>
    /// <param name="rolloverTimeUtc">
    /// UTC timestamp representing the evaluated swap rollover.
    /// </param>
    /// <returns>
    /// The effective rollover multiplier.
    /// </returns>
    public int GetMultiplier(DateTime rolloverTimeUtc)
    {
        ThrowIfNotUtc(
            rolloverTimeUtc,
            nameof(rolloverTimeUtc));

        DayOfWeek rolloverDay = rolloverTimeUtc.DayOfWeek;

        bool isWeekend = rolloverDay is DayOfWeek.Saturday
            or DayOfWeek.Sunday;

        // The weekend check comes first, so a Saturday or Sunday triple day gives 0 unless weekend
        // charging is on.
        if (isWeekend && !ChargeSwapAtWeekends)
        {
            return 0;
        }

        // A null TripleSwapDay never equals a day, so no rollover gets the multiplier 3.
        if (TripleSwapDay == rolloverDay)
        {
            return 3;
        }

        return 1;
    }

    private static long FloorDivide(long value, long divisor)
    {
        long quotient = value / divisor;

        // C# division truncates toward zero, and the remainder takes the sign of the dividend. A
        // negative remainder means the quotient was rounded up, so one is subtracted. Example: -5
        // / 24 gives 0 with remainder -5, so the result is -1.
        if (value % divisor >= 0)
        {
            return quotient;
        }

        return quotient - 1L;
    }

    private static void ThrowIfNotUtc(
        DateTime value,
        string parameterName)
    {
        // Local and Unspecified are both rejected, because ticks from different kinds would place
        // rollovers on a shifted grid.
        if (value.Kind != DateTimeKind.Utc)
        {
            throw new ArgumentException(
                "Value must use DateTimeKind.Utc.",
                parameterName);
        }
    }
}
