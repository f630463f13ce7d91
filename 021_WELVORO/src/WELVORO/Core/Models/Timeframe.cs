/*
 * Represents a bar period as a unit plus a count, built from static presets, validated factories,
 * or text such as "5m", "2 weeks" or "Daily". ToTimeSpan turns it into a fixed span that CompareTo
 * and the ordering operators rely on, while AddTo steps real dates. ToString emits text that Parse
 * reads back into an equal value.
 */
using System.Text.RegularExpressions;

namespace WELVORO.Core.Models;

public readonly partial struct Timeframe : IEquatable<Timeframe>, IComparable<Timeframe>
{
    /// <summary>
    /// Tick is the first member, so a default Timeframe has unit Tick and count 0 and therefore
    /// equals the Tick preset.
    /// </summary>
    public enum TimeframeUnit { Tick, Second, Minute, Hour, Day, Week, Month }

    private readonly TimeframeUnit _unit;
    private readonly int _value;

    /// <summary>
    /// Being private, this constructor is reached only through the presets, factories and Parse;
    /// only the Tick preset passes a count of 0.
    /// </summary>
    private Timeframe(TimeframeUnit unit, int value = 1)
    {
        _unit = unit;
        _value = value;
    }

    public static Timeframe Tick => new(TimeframeUnit.Tick, 0);
    public static Timeframe Second => new(TimeframeUnit.Second, 1);
    public static Timeframe Minute => new(TimeframeUnit.Minute, 1);
    public static Timeframe Hour => new(TimeframeUnit.Hour, 1);
    public static Timeframe Daily => new(TimeframeUnit.Day, 1);
    public static Timeframe Weekly => new(TimeframeUnit.Week, 1);
    public static Timeframe Monthly => new(TimeframeUnit.Month, 1);

    /// <summary>
    /// Each factory rejects zero and negative counts with ArgumentOutOfRangeException; Seconds(1)
    /// equals the Second preset because equality looks only at unit and count.
    /// </summary>
    public static Timeframe Seconds(int count) { ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(count, 0); return new(TimeframeUnit.Second, count); }
    public static Timeframe Minutes(int count) { ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(count, 0); return new(TimeframeUnit.Minute, count); }
    public static Timeframe Hours(int count) { ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(count, 0); return new(TimeframeUnit.Hour, count); }
    public static Timeframe Days(int count) { ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(count, 0); return new(TimeframeUnit.Day, count); }
    public static Timeframe Weeks(int count) { ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(count, 0); return new(TimeframeUnit.Week, count); }
    public static Timeframe Months(int count) { ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(count, 0); return new(TimeframeUnit.Month, count); }

    public bool IsTick => _unit == TimeframeUnit.Tick;
    public bool IsSecond => _unit == TimeframeUnit.Second;
    /// <summary>
    /// Tick counts as not intraday, and so do Day and every longer unit.
    /// </summary>
    public bool IsIntraday => _unit is TimeframeUnit.Second or TimeframeUnit.Minute or TimeframeUnit.Hour;
    public TimeframeUnit Unit => _unit;
    public int Value => _value;

    public TimeSpan ToTimeSpan()
    {
        // Weeks scale by 7 days and months by a flat 30, so Weeks(2) gives 14 days and Months(2)
        // gives 60.
        return _unit switch
        {
            TimeframeUnit.Tick => TimeSpan.Zero,
            TimeframeUnit.Second => TimeSpan.FromSeconds(_value),
            TimeframeUnit.Minute => TimeSpan.FromMinutes(_value),
            TimeframeUnit.Hour => TimeSpan.FromHours(_value),
            TimeframeUnit.Day => TimeSpan.FromDays(_value),
            TimeframeUnit.Week => TimeSpan.FromDays(_value * 7),
            TimeframeUnit.Month => TimeSpan.FromDays(_value * 30), // Approximation for comparison
            _ => TimeSpan.Zero
        };
    }

    /// <summary>
    /// The time one period after <paramref name="start"/>. Unlike <see cref="ToTimeSpan"/>, months
    /// follow the calendar; a tick adds nothing.
    /// </summary>
    public DateTime AddTo(DateTime start) =>
        _unit == TimeframeUnit.Month ? start.AddMonths(_value) : start + ToTimeSpan();

    public override string ToString()
    {
        // A count of 1 for day, week and month drops the number, so Days(1) prints "Daily" and
        // Days(3) prints "3Daily"; second, minute and hour always carry it, as in "1Seconds".
        return _unit switch
        {
            TimeframeUnit.Tick => "Tick",
            TimeframeUnit.Second => $"{_value}Seconds",
            TimeframeUnit.Minute => $"{_value}Minutes",
            TimeframeUnit.Hour => $"{_value}Hours",
            TimeframeUnit.Day => _value == 1 ? "Daily" : $"{_value}Daily",
            TimeframeUnit.Week => _value == 1 ? "Weekly" : $"{_value}Weekly",
            TimeframeUnit.Month => _value == 1 ? "Monthly" : $"{_value}Monthly",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// Named words are tried first after trimming and ignoring case, then a count followed by a
    /// unit word, then bare single letters; anything else throws ArgumentException.
    /// </summary>
    public static Timeframe Parse(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var s = value.Trim();

        if (s.Equals("Tick", StringComparison.OrdinalIgnoreCase)) return Tick;
        if (s.Equals("Second", StringComparison.OrdinalIgnoreCase)) return Second;
        if (s.Equals("Minute", StringComparison.OrdinalIgnoreCase)) return Minute;
        if (s.Equals("Hour", StringComparison.OrdinalIgnoreCase)) return Hour;
        if (s.Equals("Daily", StringComparison.OrdinalIgnoreCase)) return Daily;
        if (s.Equals("Weekly", StringComparison.OrdinalIgnoreCase)) return Weekly;
        if (s.Equals("Monthly", StringComparison.OrdinalIgnoreCase)) return Monthly;

        // The whole string must be digits, optional spaces, then letters, so "15 min" matches
        // while "1.5h" or "h15" falls through.
        var match = NumericRegex().Match(s);
        if (match.Success)
        {
            // A digit run too large for int makes int.Parse throw OverflowException, and a count
            // of 0 reaches a factory, which throws.
            var num = int.Parse(match.Groups[1].Value);
            // A lone "m" maps to minutes and months need "mo", so "3m" is three minutes and "3mo"
            // three months.
            var unit = match.Groups[2].Value.ToLowerInvariant();
            
            // Handle short forms ("d" for days, "w" for weeks)
            return unit switch
            {
                "s" or "second" or "seconds" => Seconds(num),
                "m" or "min" or "minute" or "minutes" => Minutes(num),
                "h" or "hour" or "hours" => Hours(num),
                "d" or "day" or "days" or "daily" => Days(num),
                "w" or "week" or "weeks" or "weekly" => Weeks(num),
                "mo" or "month" or "months" or "monthly" => Months(num),
                _ => throw new ArgumentException($"Unknown unit: {unit}", nameof(value))
            };
        }

        // Explicit short forms
        var lower = s.ToLowerInvariant();
        // Bare "m" again means one minute; "mo" without a count matches none of these and throws.
        if (lower == "d") return Daily;
        if (lower == "w") return Weekly;
        if (lower == "m") return Minute;
        if (lower == "h") return Hour;
        if (lower == "s") return Second;

        throw new ArgumentException($"Invalid timeframe string: {value}", nameof(value));
    }

    [GeneratedRegex(@"^(\d+)\s*([A-Za-z]+)$")]
    private static partial Regex NumericRegex();

    /// <summary>
    /// Equality compares unit and count exactly, while CompareTo uses spans, so Months(1) and
    /// Days(30) compare as 0 yet are not equal.
    /// </summary>
    public bool Equals(Timeframe other) => _unit == other._unit && _value == other._value;
    public override bool Equals(object? obj) => obj is Timeframe other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(_unit, _value);

    public static bool operator ==(Timeframe left, Timeframe right) => left.Equals(right);
    public static bool operator !=(Timeframe left, Timeframe right) => !left.Equals(right);

    /// <summary>
    /// Weeks(4) at 28 days sorts before Months(1) at 30, and Hours(24) ties with Daily.
    /// </summary>
    public int CompareTo(Timeframe other)
    {
        // For reliable comparison, we convert to TimeSpan (which uses approximation for month)
        var left = ToTimeSpan();
        var right = other.ToTimeSpan();
        return left.CompareTo(right);
    }

    /// <summary>
    /// These operators follow that span ordering, so a &lt;= b and b &lt;= a can both hold for
    /// unequal values such as Hours(24) and Daily.
    /// </summary>
    public static bool operator <(Timeframe left, Timeframe right) => left.CompareTo(right) < 0;
    public static bool operator <=(Timeframe left, Timeframe right) => left.CompareTo(right) <= 0;
    public static bool operator >(Timeframe left, Timeframe right) => left.CompareTo(right) > 0;
    public static bool operator >=(Timeframe left, Timeframe right) => left.CompareTo(right) >= 0;
}
