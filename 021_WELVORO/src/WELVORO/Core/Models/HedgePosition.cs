using System;
namespace WELVORO.Core.Models;

/// <summary>
/// Describes an open hedge position on IB.
/// </summary>
public sealed record HedgePosition
{
	/// <summary>
	/// Unique identifier for this hedge position.
	/// </summary>
	public long Id { get; init; }

	/// <summary>
	/// IB instrument symbol (e.g., "ES", "NQ", "GC").
	/// </summary>
	public required Symbol Symbol { get; init; }

	/// <summary>
	/// Number of contracts held. Always positive.
	/// </summary>
	public decimal Quantity { get; init; }

	/// <summary>
	/// Whether no contracts are held.
	/// </summary>
	public bool IsFlat => Quantity == 0m;

	/// <summary>
	/// Direction of the position (Long or Short).
	/// </summary>
	public TradeDirection Direction { get; init; }

	/// <summary>
	/// Price at which the hedge entered.
	/// </summary>
	public decimal EntryPrice { get; init; }

	/// <summary>
	/// Timestamp (UTC) when the hedge entered.
	/// </summary>
	public DateTime EntryTime { get; init; }

	/// <summary>
	/// Human-readable label for this hedge (includes account name, level, etc.).
	/// </summary>
	public string Label { get; init; }

	/// <summary>
	/// IB order ID of the entry order (used to correlate fills).
	/// </summary>
	public long EntryOrderId { get; init; }

	/// <summary>
	/// True if this is a long position; false if short.
	/// </summary>
	public bool IsLong => Direction == TradeDirection.Long;

	/// <summary>
	/// True if this is a short position; false if long.
	/// </summary>
	public bool IsShort => Direction == TradeDirection.Short;

	/// <summary>
	/// Signed quantity: positive for long, negative for short.
	/// </summary>
	public decimal SignedQuantity => IsLong ? Quantity : -Quantity;

	/// <summary>Formats the instance as a readable string.</summary>
	public override string ToString()
	{
		// Values go through StringBuilder.Append overloads, so the decimals and EntryTime are
		// formatted with the current culture.
		var sb = new System.Text.StringBuilder();
		sb.Append(aha.aow.ke());
		sb.Append(aha.aow.BO());

		sb.Append(aha.aow.FM());               sb.Append(Id);
		sb.Append(aha.aow.IK());             sb.Append(this.Symbol);
		sb.Append(aha.aow.kF());          sb.Append(Quantity);
		sb.Append(aha.aow.Kc());        sb.Append(Direction);
		sb.Append(aha.aow.kf());     sb.Append(EntryPrice);
		sb.Append(aha.aow.kG());       sb.Append(EntryTime);
		// A null Label appends nothing here.
		sb.Append(aha.aow.kg());         sb.Append(Label);
		sb.Append(aha.aow.kH());  sb.Append(EntryOrderId);
		// IsLong and IsShort both print False for any Direction other than Long or Short.
		sb.Append(aha.aow.kh());      sb.Append(IsLong);
		sb.Append(aha.aow.kI());      sb.Append(IsShort);
		// With Quantity 3 and Direction Short this prints -3, while Quantity itself stays
		// unsigned.
		sb.Append(aha.aow.IM());   sb.Append(SignedQuantity);
		// The closing brace follows a space, so the text always ends with " }".
		sb.Append(' ');
		sb.Append('}');

		return sb.ToString();
	}
}
