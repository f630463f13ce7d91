namespace WELVORO.Core.Models;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

public sealed record InstrumentDeclaration
{
	/// <summary>
	/// System.Text.Json rejects input that is missing any required member.
	/// </summary>
	public required string Id { get; init; }
	public required string Symbol { get; init; }
	/// <summary>
	/// Null symbols are left out when writing JSON.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string BrokerSymbol { get; init; }
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string LiveDataSymbol { get; init; }
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string HistoricalDataSymbol { get; init; }
	public required string DataFeedId { get; init; }
	/// <summary>
	/// These have no JsonIgnore, so they are written as JSON null when unset.
	/// </summary>
	public string DataFeedAccountId { get; init; }
	public string ExecutionAccountId { get; init; }
	public string DataResolution { get; init; }
	public string SourceResolution { get; init; }
	/// <summary>
	/// Stays empty when absent from JSON, and record equality compares this list by reference.
	/// </summary>
	public IReadOnlyList<CurrencyConversionRouteDeclaration> CurrencyConversionRoutes { get; init; } =
		Array.Empty<CurrencyConversionRouteDeclaration>();
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public FillStyle? FillStyle { get; init; }

	/// <summary>Formats the instance as a readable string.</summary>
	public override string ToString()
	{
		var sb = new System.Text.StringBuilder();
		sb.Append(aha.aow.ki());
		sb.Append(aha.aow.BO());

		sb.Append(aha.aow.FM());		  sb.Append(Id);
		sb.Append(aha.aow.IK());		  sb.Append(this.Symbol);
		sb.Append(aha.aow.kJ());		  sb.Append(BrokerSymbol);
		sb.Append(aha.aow.kj());		  sb.Append(LiveDataSymbol);
		sb.Append(aha.aow.kK());		  sb.Append(HistoricalDataSymbol);
		sb.Append(aha.aow.KB());		  sb.Append(DataFeedId);
		sb.Append(aha.aow.Kb());		  sb.Append(DataFeedAccountId);
		sb.Append(aha.aow.Kn());	  sb.Append(ExecutionAccountId);
		sb.Append(aha.aow.kk());		  sb.Append(DataResolution);
		sb.Append(aha.aow.KC());		  sb.Append(SourceResolution);
		// An array's ToString gives its type name, not the routes.
		sb.Append(aha.aow.kL());		  sb.Append(CurrencyConversionRoutes);
		sb.Append(aha.aow.kl());		 sb.Append(FillStyle);
		sb.Append(' ');
		sb.Append('}');

		return sb.ToString();
	}
}
