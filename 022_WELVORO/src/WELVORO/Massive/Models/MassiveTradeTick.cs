namespace WELVORO.Massive.Models;

/// <summary>
/// Represents a single trade tick from the Massive market data API.
/// </summary>
/// <param name="Ticker">Equity symbol, e.g. "AAPL"</param>
/// <param name="TimestampUtc">Trade execution timestamp in UTC</param>
/// <param name="Price">Execution price per share</param>
/// <param name="Size">Number of shares traded</param>
/// <param name="Conditions">Massive trade condition indicators</param>
/// <param name="Correction">Correction indicator</param>
/// <param name="Exchange">Exchange identifier code</param>
/// <param name="TradeId">Unique trade identifier</param>
/// <param name="SequenceNumber">Trade sequence number</param>
/// <param name="SipTimestampNanoseconds">SIP timestamp in Unix nanoseconds</param>
/// <param name="ParticipantTimestampNanoseconds">Exchange timestamp in Unix nanoseconds</param>
/// <param name="TrfTimestampNanoseconds">TRF timestamp in Unix nanoseconds</param>
/// <param name="TrfId">TRF facility identifier</param>
public sealed record MassiveTradeTick(
    string Ticker,
    DateTime TimestampUtc,
    decimal Price,
    decimal Size,
    IReadOnlyList<int>? Conditions = null,
    int? Correction = null,
    int? Exchange = null,
    string? TradeId = null,
    long? SequenceNumber = null,
    long? SipTimestampNanoseconds = null,
    long? ParticipantTimestampNanoseconds = null,
    long? TrfTimestampNanoseconds = null,
    int? TrfId = null );
