/*
 * Holds one timestamped price sample with Mid, Bid, Ask, BidRelative and AskRelative as an
 * immutable value. Like Bar2, it replaces the record's generated text output, hashing and equality
 * with hand-written versions over the same six fields. Nothing here checks that Mid lies between
 * Bid and Ask or ties the relative fields to the prices. Equality and hashing use every field in
 * declaration order, so two samples match only when all six agree.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace App.Memory;

/// <summary>
/// The base data structure for quick backtesting and simulation.
/// </summary>
internal readonly record struct Quote2(
    DateTime TimestampUtc,
    decimal Mid,
    decimal Bid,
    decimal Ask,
    long BidRelative,
    long AskRelative
)
{
    public override string ToString()
    {
        StringBuilder sb = new();
        // The label is Tick, not the type name, so a printed value reads "Tick { TimestampUtc =
        // ..., Mid = ..., ... }".
        sb.Append("Tick { ");
        PrintMembers(sb);
        sb.Append(" }");
        return sb.ToString();
    }

    /// <summary>
    /// Writes the fields comma-separated in declaration order and returns true; ToString discards
    /// that flag.
    /// </summary>
    private bool PrintMembers(StringBuilder sb)
    {
        sb.Append($"TimestampUtc = {TimestampUtc}");
        sb.Append($", Mid = {Mid}");
        sb.Append($", Bid = {Bid}");
        sb.Append($", Ask = {Ask}");
        sb.Append($", BidRelative = {BidRelative}");
        sb.Append($", AskRelative = {AskRelative}");
        return true;
    }

    /// <summary>
    /// The multiply-and-add chain makes field order matter. Swapping the Bid and Ask values usually
    /// yields a different hash, even though the same numbers are present.
    /// </summary>
    public override int GetHashCode() =>
        ((((EqualityComparer<DateTime>.Default.GetHashCode(TimestampUtc) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(Mid)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(Bid)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(Ask)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(BidRelative)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(AskRelative);

    /// <summary>
    /// This method is used by == and != on this record. It stops at the first field that differs,
    /// and decimal comparison ignores trailing zeros, so a Bid of 2.50m equals 2.5m.
    /// </summary>
    public bool Equals(Quote2 other) =>
        EqualityComparer<DateTime>.Default.Equals(TimestampUtc, other.TimestampUtc) &&
        EqualityComparer<decimal>.Default.Equals(Mid, other.Mid) &&
        EqualityComparer<decimal>.Default.Equals(Bid, other.Bid) &&
        EqualityComparer<decimal>.Default.Equals(Ask, other.Ask) &&
        EqualityComparer<long>.Default.Equals(BidRelative, other.BidRelative) &&
        EqualityComparer<long>.Default.Equals(AskRelative, other.AskRelative);
}
