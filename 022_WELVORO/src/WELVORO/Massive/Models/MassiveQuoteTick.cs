using System.Text;
using System.Runtime.CompilerServices;

namespace WELVORO.Massive.Models;

/// <summary>
/// A level 1 quote (best bid/ask) with timestamp and optional sequence, exchange, tape,
/// condition and indicator fields.
/// </summary>
/// <param name="Ticker">The instrument (e.g. "AAPL").</param>
/// <param name="TimestampUtc">Event time in UTC.</param>
/// <param name="BidPrice">Best bid price.</param>
/// <param name="AskPrice">Best ask price.</param>
/// <param name="BidSize">Best bid size.</param>
/// <param name="AskSize">Best ask size.</param>
/// <param name="SipTimestampNanoseconds">SIP timestamp in Unix nanoseconds, when present.</param>
/// <param name="ParticipantTimestampNanoseconds">Exchange/participant timestamp in Unix
/// nanoseconds, when present.</param>
/// <param name="SequenceNumber">Quote sequence number, when present.</param>
/// <param name="BidExchange">Exchange code for the bid, when present.</param>
/// <param name="AskExchange">Exchange code for the ask, when present.</param>
/// <param name="Tape">Tape identifier, when present.</param>
/// <param name="Conditions">Quote condition codes, or <see langword="null"/> when absent.</param>
/// <param name="Indicators">Quote indicator codes, or <see langword="null"/> when absent.</param>
/// <param name="AdditionalFieldsJson">Additional provider fields encoded as JSON, when present.</param>
public sealed record MassiveQuoteTick(
    string Ticker,
    DateTime TimestampUtc,
    decimal BidPrice,
    decimal AskPrice,
    long BidSize,
    long AskSize,
    long? SipTimestampNanoseconds = null,
    long? ParticipantTimestampNanoseconds = null,
    long? SequenceNumber = null,
    int? BidExchange = null,
    int? AskExchange = null,
    int? Tape = null,
    IReadOnlyList<int>? Conditions = null,
    IReadOnlyList<int>? Indicators = null,
    string? AdditionalFieldsJson = null)
{
    /// <summary>
    /// Replaces the record's generated text so every field appears in declaration order, e.g.
    /// "MassiveQuoteTick { Ticker = AAPL, TimestampUtc = ... }".
    /// </summary>
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("MassiveQuoteTick").Append(" { ");
        PrintMembers(builder);
        builder.Append(" }");
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException instead of overflowing the stack if printing
        // nests deeply.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Ticker").Append(" = ");
        builder.Append((object?)Ticker);
        builder.Append(", ");
        builder.Append("TimestampUtc").Append(" = ");
        // DateTime and decimal ToString use the current culture, so this text can differ between
        // machines.
        builder.Append(TimestampUtc.ToString());
        builder.Append(", ");
        builder.Append("BidPrice").Append(" = ");
        builder.Append(BidPrice.ToString());
        builder.Append(", ");
        builder.Append("AskPrice").Append(" = ");
        builder.Append(AskPrice.ToString());
        builder.Append(", ");
        builder.Append("BidSize").Append(" = ");
        builder.Append(BidSize.ToString());
        builder.Append(", ");
        builder.Append("AskSize").Append(" = ");
        builder.Append(AskSize.ToString());
        builder.Append(", ");
        builder.Append("SipTimestampNanoseconds").Append(" = ");
        // A null nullable value prints as an empty string, so an absent field shows as
        // "SipTimestampNanoseconds = " with nothing after it.
        builder.Append(SipTimestampNanoseconds.ToString());
        builder.Append(", ");
        builder.Append("ParticipantTimestampNanoseconds").Append(" = ");
        builder.Append(ParticipantTimestampNanoseconds.ToString());
        builder.Append(", ");
        builder.Append("SequenceNumber").Append(" = ");
        builder.Append(SequenceNumber.ToString());
        builder.Append(", ");
        builder.Append("BidExchange").Append(" = ");
        builder.Append(BidExchange.ToString());
        builder.Append(", ");
        builder.Append("AskExchange").Append(" = ");
        builder.Append(AskExchange.ToString());
        builder.Append(", ");
        builder.Append("Tape").Append(" = ");
        builder.Append(Tape.ToString());
        builder.Append(", ");
        builder.Append("Conditions").Append(" = ");
        // Appending the list as an object uses its ToString, which for common list types gives the
        // type name rather than the codes.
        builder.Append(Conditions);
        builder.Append(", ");
        builder.Append("Indicators").Append(" = ");
        builder.Append(Indicators);
        builder.Append(", ");
        builder.Append("AdditionalFieldsJson").Append(" = ");
        builder.Append((object?)AdditionalFieldsJson);
        // Returns true because members were written; ToString ignores the result.
        return true;
    }
}
