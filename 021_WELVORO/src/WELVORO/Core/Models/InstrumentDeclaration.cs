/*
 * Defines an instrument as read from or written to JSON: three required identifiers, optional
 * broker, live-data and historical-data symbols, account and resolution settings, currency
 * conversion routes and a fill style. ToString puts a string-table label before each property
 * value and ends with " }".
 */
namespace WELVORO.Core.Models;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// As a record it compares by value, but CurrencyConversionRoutes is compared by list reference, so
/// two equal route lists in different instances make the records unequal.
/// </summary>
public sealed record InstrumentDeclaration
{
	public required string Id { get; init; }
	public required string Symbol { get; init; }
	/// <summary>
	/// When writing, the key is left out if the value is null; when reading, a missing key leaves
	/// the property null.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string BrokerSymbol { get; init; }
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string LiveDataSymbol { get; init; }
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string HistoricalDataSymbol { get; init; }
	public required string DataFeedId { get; init; }
	public string DataFeedAccountId { get; init; }
	public string ExecutionAccountId { get; init; }
	public string DataResolution { get; init; }
	public string SourceResolution { get; init; }
	/// <summary>
	/// It defaults to an empty array, so an unset list can be looped over without a null check.
	/// </summary>
	public IReadOnlyList<CurrencyConversionRouteDeclaration> CurrencyConversionRoutes { get; init; } =
		Array.Empty<CurrencyConversionRouteDeclaration>();
	/// <summary>
	/// This is nullable, so null means no fill style was declared, and the key is then left out
	/// when writing.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public FillStyle? FillStyle { get; init; }

	/// <summary>Formats the instance as a readable string.</summary>
	public override string ToString()
	{
		var sb = new System.Text.StringBuilder();
		sb.Append(WELVORO.Core.Resources.StringTable.ki());
		sb.Append(WELVORO.Core.Resources.StringTable.BO());

		sb.Append(WELVORO.Core.Resources.StringTable.FM());		  sb.Append(Id);
		sb.Append(WELVORO.Core.Resources.StringTable.IK());		  sb.Append(this.Symbol);
		sb.Append(WELVORO.Core.Resources.StringTable.kJ());		  sb.Append(BrokerSymbol);
		sb.Append(WELVORO.Core.Resources.StringTable.kj());		  sb.Append(LiveDataSymbol);
		sb.Append(WELVORO.Core.Resources.StringTable.kK());		  sb.Append(HistoricalDataSymbol);
		sb.Append(WELVORO.Core.Resources.StringTable.KB());		  sb.Append(DataFeedId);
		sb.Append(WELVORO.Core.Resources.StringTable.Kb());		  sb.Append(DataFeedAccountId);
		sb.Append(WELVORO.Core.Resources.StringTable.Kn());	  sb.Append(ExecutionAccountId);
		sb.Append(WELVORO.Core.Resources.StringTable.kk());		  sb.Append(DataResolution);
		sb.Append(WELVORO.Core.Resources.StringTable.KC());		  sb.Append(SourceResolution);
		sb.Append(WELVORO.Core.Resources.StringTable.kL());		  sb.Append(CurrencyConversionRoutes);
		sb.Append(WELVORO.Core.Resources.StringTable.kl());		 sb.Append(FillStyle);
		sb.Append(' ');
		sb.Append('}');

		return sb.ToString();
	}
}
