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
		sb.Append(WELVORO.Core.Resources.StringTable.ke());
		sb.Append(WELVORO.Core.Resources.StringTable.BO());

		sb.Append(WELVORO.Core.Resources.StringTable.FM());               sb.Append(Id);
		sb.Append(WELVORO.Core.Resources.StringTable.IK());             sb.Append(this.Symbol);
		sb.Append(WELVORO.Core.Resources.StringTable.kF());          sb.Append(Quantity);
		sb.Append(WELVORO.Core.Resources.StringTable.Kc());        sb.Append(Direction);
		sb.Append(WELVORO.Core.Resources.StringTable.kf());     sb.Append(EntryPrice);
		sb.Append(WELVORO.Core.Resources.StringTable.kG());       sb.Append(EntryTime);
		// A null Label appends nothing here.
		sb.Append(WELVORO.Core.Resources.StringTable.kg());         sb.Append(Label);
		sb.Append(WELVORO.Core.Resources.StringTable.kH());  sb.Append(EntryOrderId);
		// IsLong and IsShort both print False for any Direction other than Long or Short.
		sb.Append(WELVORO.Core.Resources.StringTable.kh());      sb.Append(IsLong);
		sb.Append(WELVORO.Core.Resources.StringTable.kI());      sb.Append(IsShort);
		// With Quantity 3 and Direction Short this prints -3, while Quantity itself stays
		// unsigned.
		sb.Append(WELVORO.Core.Resources.StringTable.IM());   sb.Append(SignedQuantity);
		// The closing brace follows a space, so the text always ends with " }".
		sb.Append(' ');
		sb.Append('}');

		return sb.ToString();
	}
}
