/*
 * Validates a versioned list of leverage tiers once and keeps two copies: a read-only one for
 * callers and a parallel compact one that goes to the native engine for margin calculation.
 * Construction enforces the schema version, a positive account leverage, positive tier leverages
 * that never rise, strictly increasing bounds and a zero bound on the final tier. CalculateMargin
 * checks the exposure pair and then hands the arithmetic to the engine.
 */
using Layouts;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace WELVORO.Engine.Native
{
	public sealed class NativeTieredLeverageSchedule
	{
		/// <summary>
		/// Same length and order as tiers; each entry is the compact form of the tier at the same
		/// index.
		/// </summary>
		private readonly TierValue[] tierValues;

		public const int CurrentSchemaVersion = 1;

		public const int MaximumTierCount = 64;

		private readonly ReadOnlyCollection<NativeLeverageTier> tiers;

		private readonly int schemaVersion;

		private readonly decimal accountLeverage;

		public int SchemaVersion
		{
			get
			{
				return schemaVersion;
			}
		}

		public decimal AccountLeverage
		{
			get
			{
				return accountLeverage;
			}
		}

		public IReadOnlyList<NativeLeverageTier> Tiers
		{
			get
			{
				return tiers;
			}
		}

		public NativeTieredLeverageSchedule(int schemaVersion, decimal accountLeverage, IReadOnlyList<NativeLeverageTier> tiers)
		{
			ArgumentNullException.ThrowIfNull(tiers, FormatTokens.ToStringLabels.Cs());
			if (schemaVersion != CurrentSchemaVersion)
			{
				throw new ArgumentOutOfRangeException(FormatTokens.ToStringLabels.CT(), $"{FormatTokens.ToStringLabels.Ct()}{CurrentSchemaVersion}{FormatTokens.ToStringLabels.CU()}");
			}

			if (accountLeverage <= decimal.Zero)
			{
				throw new ArgumentOutOfRangeException(FormatTokens.ToStringLabels.Cu());
			}

			int tierCount = tiers.Count;
			// A count outside 1 to 64 is rejected before any tier is read.
			if (tierCount < 1 || tierCount > MaximumTierCount)
			{
				throw new ArgumentOutOfRangeException(FormatTokens.ToStringLabels.Cs(), $"{FormatTokens.ToStringLabels.CV()}{MaximumTierCount}{FormatTokens.ToStringLabels.CH()}");
			}

			NativeLeverageTier[] array = new NativeLeverageTier[tiers.Count];
			tierValues = new TierValue[tiers.Count];
			decimal previousUpperBound = decimal.Zero;
			decimal? previousLeverage = null;
			// Example: (100000, 50), (500000, 20), (0, 10) passes. Raising the second leverage to
			// 60 fails the non-increasing check, and a second bound of 100000 fails the
			// increasing-bound check. Because previousUpperBound starts at zero, the first
			// non-final bound must be above zero.
			for (int index = 0; index < tiers.Count; index++)
			{
				NativeLeverageTier nativeLeverageTier = tiers[index];
				bool isLastTier = index == tiers.Count - 1;
				if (nativeLeverageTier.Leverage <= decimal.Zero)
				{
					throw new ArgumentOutOfRangeException(FormatTokens.ToStringLabels.Cs(), $"{FormatTokens.ToStringLabels.Cv()}{index}{FormatTokens.ToStringLabels.CW()}");
				}

				if (previousLeverage.HasValue && nativeLeverageTier.Leverage > previousLeverage.Value)
				{
					throw new ArgumentException(FormatTokens.ToStringLabels.Cw(), FormatTokens.ToStringLabels.Cs());
				}

				// The final bound is compared only with zero, never with earlier bounds, so a
				// single-tier list must give a zero bound.
				if (isLastTier)
				{
					if (nativeLeverageTier.UpToNotional != decimal.Zero)
					{
						throw new ArgumentException(FormatTokens.ToStringLabels.CX(), FormatTokens.ToStringLabels.Cs());
					}
				}
				else
				{
					if (nativeLeverageTier.UpToNotional <= previousUpperBound)
					{
						throw new ArgumentException(FormatTokens.ToStringLabels.Cx(), FormatTokens.ToStringLabels.Cs());
					}

					previousUpperBound = nativeLeverageTier.UpToNotional;
				}

				array[index] = nativeLeverageTier;
				tierValues[index] = new TierValue(nativeLeverageTier);
				previousLeverage = nativeLeverageTier.Leverage;
			}

			this.schemaVersion = schemaVersion;
			this.accountLeverage = accountLeverage;
			// Tiers were copied into a private array, so later changes to the caller's list do not
			// reach this schedule.
			this.tiers = Array.AsReadOnly(array);
		}

		public decimal CalculateMargin(decimal exposureBefore, decimal exposureAfter)
		{
			if (exposureBefore < decimal.Zero)
			{
				throw new ArgumentOutOfRangeException(FormatTokens.ToStringLabels.CY());
			}

			// Equal values are allowed, so an unchanged exposure is passed on to the engine rather
			// than rejected.
			if (exposureAfter < exposureBefore)
			{
				throw new ArgumentOutOfRangeException(FormatTokens.ToStringLabels.Cy());
			}

			return NativeEngine.CalculateTieredMargin(SchemaVersion, exposureBefore, exposureAfter, AccountLeverage, tierValues);
		}
	}
}

namespace Layouts
{
	internal readonly struct TierValue
	{
		private readonly CompactDecimal upToNotional;

		private readonly CompactDecimal leverage;

		public CompactDecimal UpToNotional => upToNotional;

		public CompactDecimal Leverage => leverage;

		/// <summary>
		/// Built once per tier by the schedule constructor, so every margin call reuses the already
		/// converted values.
		/// </summary>
		public TierValue(WELVORO.Engine.Native.NativeLeverageTier tier)
		{
			upToNotional = CompactDecimal.FromDecimal(tier.UpToNotional);
			leverage = CompactDecimal.FromDecimal(tier.Leverage);
		}
	}
}
