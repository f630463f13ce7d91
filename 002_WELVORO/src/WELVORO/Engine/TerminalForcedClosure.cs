using System;

namespace WELVORO.Engine;

/// <summary>
/// Durable evidence for a risk-capped terminal closure. Persisting this fact
/// before returning lets terminal replay distinguish forced signed PnL from a
/// normally evaluated strategy close that happens to contain a negative cap.
/// </summary>
public sealed record TerminalForcedClosure
{
	public required long TradeId { get; init; }
	/// <summary>
	/// Intended close time, which can differ from QuoteUtc, the time of the quote behind
	/// ClosePrice.
	/// </summary>
	public required DateTime NominalCloseUtc { get; init; }
	public required decimal ClosePrice { get; init; }
	/// <summary>
	/// Optional, so replay must handle a forced close with no quote time or age.
	/// </summary>
	public DateTime? QuoteUtc { get; init; }
	public decimal? QuoteAgeSeconds { get; init; }
	public required string Reason { get; init; }
}
