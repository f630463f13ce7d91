/*
 * Immutable order description carrying a symbol, a volume, an intent, a kind and a side, optional
 * limit and stop prices and time-in-force, session and protection flags, and a reduction scope
 * with a signed volume. Callers build it with the public parameterless constructor plus an object
 * initializer that must set SymbolId and VolumeUnits, and with-expressions copy it through the
 * private copy constructor. Value equality and hashing cover all twelve fields, and ToString
 * prints them in declaration order between label tokens.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace WELVORO.Engine.Native;

public sealed record NativeLiveOrderRequest
{
	private readonly long symbolId;

	private readonly long volumeUnits;

	private readonly NativeLiveOrderIntent intent;

	private readonly NativeLiveOrderKind kind;

	private readonly NativeLiveOrderSide side;

	/// <summary>
	/// Null means no limit price was given; equality treats two nulls as equal and a null as
	/// different from any value.
	/// </summary>
	private readonly double? limitPrice;

	private readonly double? stopPrice;

	private readonly string? timeInForce;

	private readonly bool extendedHours;

	private readonly bool hasEntryProtection;

	private readonly long reductionScopeId;

	private readonly long reductionSignedVolume;

	public required long SymbolId
	{
		get
		{
			return symbolId;
		}
		init
		{
			symbolId = value;
		}
	}

	public required long VolumeUnits
	{
		get
		{
			return volumeUnits;
		}
		init
		{
			volumeUnits = value;
		}
	}

	public NativeLiveOrderIntent Intent
	{
		get
		{
			return intent;
		}
		init
		{
			intent = value;
		}
	}

	public NativeLiveOrderKind Kind
	{
		get
		{
			return kind;
		}
		init
		{
			kind = value;
		}
	}

	public NativeLiveOrderSide Side
	{
		get
		{
			return side;
		}
		init
		{
			side = value;
		}
	}

	public double? LimitPrice
	{
		get
		{
			return limitPrice;
		}
		init
		{
			limitPrice = value;
		}
	}

	public double? StopPrice
	{
		get
		{
			return stopPrice;
		}
		init
		{
			stopPrice = value;
		}
	}

	public string? TimeInForce
	{
		get
		{
			return timeInForce;
		}
		init
		{
			timeInForce = value;
		}
	}

	public bool ExtendedHours
	{
		get
		{
			return extendedHours;
		}
		init
		{
			extendedHours = value;
		}
	}

	public bool HasEntryProtection
	{
		get
		{
			return hasEntryProtection;
		}
		init
		{
			hasEntryProtection = value;
		}
	}

	public long ReductionScopeId
	{
		get
		{
			return reductionScopeId;
		}
		init
		{
			reductionScopeId = value;
		}
	}

	public long ReductionSignedVolume
	{
		get
		{
			return reductionSignedVolume;
		}
		init
		{
			reductionSignedVolume = value;
		}
	}

	/// <summary>
	/// Always this exact type because the record is sealed; Equals compares it before any field.
	/// </summary>
	private Type EqualityContract => typeof(NativeLiveOrderRequest);

	public override string ToString()
	{
		var stringBuilder = new StringBuilder();
		stringBuilder.Append(FormatTokens.ToStringLabels.CZ());
		stringBuilder.Append(FormatTokens.ToStringLabels.a());
		if (PrintMembers(stringBuilder))
		{
			stringBuilder.Append(' ');
		}

		stringBuilder.Append('}');
		return stringBuilder.ToString();
	}

	private bool PrintMembers(StringBuilder builder)
	{
		builder.Append(FormatTokens.ToStringLabels.Cz());
		builder.Append(SymbolId.ToString());
		builder.Append(FormatTokens.ToStringLabels.cA());
		builder.Append(VolumeUnits.ToString());
		builder.Append(FormatTokens.ToStringLabels.ca());
		builder.Append(Intent.ToString());
		builder.Append(FormatTokens.ToStringLabels.cB());
		builder.Append(Kind.ToString());
		builder.Append(FormatTokens.ToStringLabels.bZ());
		builder.Append(Side.ToString());
		builder.Append(FormatTokens.ToStringLabels.cb());
		// A null price prints as an empty string, because Nullable<T>.ToString returns an empty
		// string when there is no value.
		builder.Append(LimitPrice.ToString());
		builder.Append(FormatTokens.ToStringLabels.cC());
		builder.Append(StopPrice.ToString());
		builder.Append(FormatTokens.ToStringLabels.cc());
		// Appended as an object, so a null time-in-force adds nothing to the text.
		builder.Append((object?)TimeInForce);
		builder.Append(FormatTokens.ToStringLabels.cd());
		builder.Append(ExtendedHours.ToString());
		builder.Append(FormatTokens.ToStringLabels.cD());
		builder.Append(HasEntryProtection.ToString());
		builder.Append(FormatTokens.ToStringLabels.cE());
		builder.Append(ReductionScopeId.ToString());
		builder.Append(FormatTokens.ToStringLabels.ce());
		builder.Append(ReductionSignedVolume.ToString());
		return true;
	}

	public override int GetHashCode()
	{
		// Starts from the type hash and folds in each field hash in declaration order, multiplying
		// the running value by a fixed constant before adding the next one. Equal requests hash
		// alike because Equals compares exactly these fields with the same comparers.
		return (((((((((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(symbolId)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(volumeUnits)) * -1521134295 + EqualityComparer<NativeLiveOrderIntent>.Default.GetHashCode(intent)) * -1521134295 + EqualityComparer<NativeLiveOrderKind>.Default.GetHashCode(kind)) * -1521134295 + EqualityComparer<NativeLiveOrderSide>.Default.GetHashCode(side)) * -1521134295 + EqualityComparer<double?>.Default.GetHashCode(limitPrice)) * -1521134295 + EqualityComparer<double?>.Default.GetHashCode(stopPrice)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(timeInForce!)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(extendedHours)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(hasEntryProtection)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(reductionScopeId)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(reductionSignedVolume);
	}

	public bool Equals(NativeLiveOrderRequest? other)
	{
		// Reference-equal instances return true at once, without comparing any field.
		if ((object)this != (object?)other)
		{
			if ((object?)other == null || EqualityContract != other.EqualityContract)
			{
				return false;
			}

			// Fields are compared in declaration order and the chain stops at the first mismatch.
			// Prices use double.Equals, under which NaN equals NaN even though NaN == NaN is
			// false. Time-in-force strings compare ordinally, and null equals only null.
			return EqualityComparer<long>.Default.Equals(symbolId, other.symbolId)
				&& EqualityComparer<long>.Default.Equals(volumeUnits, other.volumeUnits)
				&& EqualityComparer<NativeLiveOrderIntent>.Default.Equals(intent, other.intent)
				&& EqualityComparer<NativeLiveOrderKind>.Default.Equals(kind, other.kind)
				&& EqualityComparer<NativeLiveOrderSide>.Default.Equals(side, other.side)
				&& EqualityComparer<double?>.Default.Equals(limitPrice, other.limitPrice)
				&& EqualityComparer<double?>.Default.Equals(stopPrice, other.stopPrice)
				&& EqualityComparer<string?>.Default.Equals(timeInForce, other.timeInForce)
				&& EqualityComparer<bool>.Default.Equals(extendedHours, other.extendedHours)
				&& EqualityComparer<bool>.Default.Equals(hasEntryProtection, other.hasEntryProtection)
				&& EqualityComparer<long>.Default.Equals(reductionScopeId, other.reductionScopeId)
				&& EqualityComparer<long>.Default.Equals(reductionSignedVolume, other.reductionSignedVolume);
		}

		return true;
	}

	/// <summary>
	/// Lets a with-expression produce a copy that counts as having its required members set. Every
	/// field is copied, so only the properties named in the with-expression differ from the
	/// original.
	/// </summary>
	[SetsRequiredMembers]
	private NativeLiveOrderRequest(NativeLiveOrderRequest original)
	{
		symbolId = original.symbolId;
		volumeUnits = original.volumeUnits;
		intent = original.intent;
		kind = original.kind;
		side = original.side;
		limitPrice = original.limitPrice;
		stopPrice = original.stopPrice;
		timeInForce = original.timeInForce;
		extendedHours = original.extendedHours;
		hasEntryProtection = original.hasEntryProtection;
		reductionScopeId = original.reductionScopeId;
		reductionSignedVolume = original.reductionSignedVolume;
	}

	/// <summary>
	/// Leaves every non-required field at its default: enum values zero, prices and time-in-force
	/// null, flags false and both reduction values zero.
	/// </summary>
	public NativeLiveOrderRequest()
	{
	}
}
