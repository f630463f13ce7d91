/*
 * Holds one timestamped bar of open, high, low, close and volume as an immutable value. It
 * replaces the record's generated text output, hashing and equality with hand-written versions.
 * ToString wraps the field list written by PrintMembers, and Equals and GetHashCode both cover the
 * same six fields in declaration order, so bars with equal fields compare equal and hash alike.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace App.Memory;

/// <summary>
/// The OHLCV data structure used for quick backtesting and simulation.
/// </summary>
internal readonly record struct Bar2(
    DateTime TimestampUtc,
    decimal Open,
    decimal High,
    decimal Low,
    decimal Close,
    long Volume
)
{
    public override string ToString()
    {
        StringBuilder sb = new();
        // The label is Bar rather than the type name, so the output reads like "Bar { TimestampUtc
        // = ..., Open = ..., ... }".
        sb.Append("Bar { ");
        PrintMembers(sb);
        sb.Append(" }");
        return sb.ToString();
    }

    /// <summary>
    /// Returns true to mean members were written; ToString ignores the result.
    /// </summary>
    private bool PrintMembers(StringBuilder sb)
    {
        sb.Append($"TimestampUtc = {TimestampUtc}");
        sb.Append($", Open = {Open}");
        sb.Append($", High = {High}");
        sb.Append($", Low = {Low}");
        sb.Append($", Close = {Close}");
        sb.Append($", Volume = {Volume}");
        return true;
    }

    /// <summary>
    /// Each step multiplies the running hash by -1521134295 and adds the next field's hash. In the
    /// default unchecked context, the products wrap on overflow instead of throwing.
    /// </summary>
    public override int GetHashCode() =>
        ((((EqualityComparer<DateTime>.Default.GetHashCode(TimestampUtc) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(Open)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(High)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(Low)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(Close)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(Volume);

    /// <summary>
    /// The record's == and != operators go through this method. Decimal fields compare by numeric
    /// value, so 1.0m and 1.00m count as equal.
    /// </summary>
    public bool Equals(Bar2 other) =>
        EqualityComparer<DateTime>.Default.Equals(TimestampUtc, other.TimestampUtc) &&
        EqualityComparer<decimal>.Default.Equals(Open, other.Open) &&
        EqualityComparer<decimal>.Default.Equals(High, other.High) &&
        EqualityComparer<decimal>.Default.Equals(Low, other.Low) &&
        EqualityComparer<decimal>.Default.Equals(Close, other.Close) &&
        EqualityComparer<long>.Default.Equals(Volume, other.Volume);
}
