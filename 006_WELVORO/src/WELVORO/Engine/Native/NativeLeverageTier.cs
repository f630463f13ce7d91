/*
 * Immutable value pairing a notional bound with a leverage, used as one step of a tiered leverage
 * schedule. Equality, hashing and deconstruction all work over the same two decimals, and ToString
 * writes them between label tokens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace WELVORO.Engine.Native
{
	public readonly struct NativeLeverageTier : IEquatable<NativeLeverageTier>
	{
		private readonly decimal upToNotional;

		private readonly decimal leverage;

		/// <summary>
		/// Stores both values as given with no range checks, so a tier with zero or negative
		/// leverage can exist until a schedule rejects it.
		/// </summary>
		public NativeLeverageTier(decimal UpToNotional, decimal Leverage)
		{
			upToNotional = UpToNotional;
			leverage = Leverage;
		}

		public decimal UpToNotional
		{
			get
			{
				return upToNotional;
			}
			init
			{
				upToNotional = value;
			}
		}

		public decimal Leverage
		{
			get
			{
				return leverage;
			}
			init
			{
				leverage = value;
			}
		}

		public override string ToString()
		{
			var stringBuilder = new StringBuilder();
			stringBuilder.Append(FormatTokens.ToStringLabels.CR());
			stringBuilder.Append(FormatTokens.ToStringLabels.a());
			// PrintMembers always returns true, so the space before the closing brace is always
			// written.
			if (PrintMembers(stringBuilder))
			{
				stringBuilder.Append(' ');
			}

			stringBuilder.Append('}');
			return stringBuilder.ToString();
		}

		private bool PrintMembers(StringBuilder builder)
		{
			builder.Append(FormatTokens.ToStringLabels.Cr());
			builder.Append(UpToNotional.ToString());
			builder.Append(FormatTokens.ToStringLabels.CS());
			builder.Append(Leverage.ToString());
			return true;
		}

		public static bool operator !=(NativeLeverageTier left, NativeLeverageTier right)
		{
			return !(left == right);
		}

		public static bool operator ==(NativeLeverageTier left, NativeLeverageTier right)
		{
			return left.Equals(right);
		}

		public override int GetHashCode()
		{
			// Combines the two field hashes in a fixed order, so swapping the values, as in (100,
			// 5) against (5, 100), does not by construction give the same hash.
			return EqualityComparer<decimal>.Default.GetHashCode(upToNotional) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(leverage);
		}

		public override bool Equals(object? obj)
		{
			if (obj is NativeLeverageTier)
			{
				return Equals((NativeLeverageTier)obj);
			}

			return false;
		}

		public bool Equals(NativeLeverageTier other)
		{
			// Decimal equality compares numeric value, so 1.0 and 1.00 count as the same bound;
			// the leverage is compared only once the bounds match.
			if (EqualityComparer<decimal>.Default.Equals(upToNotional, other.upToNotional))
			{
				return EqualityComparer<decimal>.Default.Equals(leverage, other.leverage);
			}

			return false;
		}

		public void Deconstruct(out decimal UpToNotional, out decimal Leverage)
		{
			UpToNotional = this.UpToNotional;
			Leverage = this.Leverage;
		}
	}
}
