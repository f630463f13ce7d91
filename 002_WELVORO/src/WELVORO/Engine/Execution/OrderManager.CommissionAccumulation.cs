/*
 * Records commission accumulation for fills and provides the key and lookup helpers it depends on.
 * RecordFill is the entry point: it adds per-period basis totals to cpw, keeps or drops per-order
 * snapshots in cpx, and grows deferred liabilities in cpz while keeping cqb at the earliest
 * liability due time. GetPeriodKey and GetDayKey turn UTC times into integer period keys in the
 * schedule's accumulation time zone. GetAccumulationKey picks the account or broker grouping, and
 * SchedulesMatch compares two schedules field by field.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WELVORO.Engine.Execution;

public sealed partial class OrderManager : IOrderExecutionContext
{
	private void RecordFill(WELVORO.Core.Models.Symbol symbol, OrderManager.r fill)
	{
		OrderManager.ac closure = new OrderManager.ac();
		closure.dat = fill;
		// A fill whose generation no longer equals its state's quote generation throws instead of
		// updating any totals.
		if (fill.State.QuoteGeneration != fill.Generation)
		{
			throw new InvalidOperationException($"{StringTable.md()}{symbol}{StringTable.mE()}");
		}

		// GetPeriodKey returns 0 when the schedule has no accumulation period, so such fills add
		// no basis totals.
		if (fill.PeriodKey != 0)
		{
			for (int index = 0; index < fill.State.BasisDeltas.Length; index++)
			{
				decimal delta = fill.State.BasisDeltas[index];
				if (delta != decimal.Zero)
				{
					OrderManager.n totalKey = new OrderManager.n(fill.State.GroupKey, index, fill.PeriodKey);
					// Each nonzero delta is added to the running total for its group, basis index
					// and period. A key not yet present starts from zero.
					cpw[totalKey] = cpw.GetValueOrDefault(totalKey) + delta;
				}
			}
		}

		if (fill.OrderKey.HasValue && fill.State.Schedule.Components.Any(OrderManager.w.cyn.B))
		{
			// The matching keys are copied to an array first, because removing entries while
			// enumerating the dictionary's Keys would throw.
			OrderManager.O[] staleKeys = cpx.Keys.Where(closure.A).ToArray();
			for (int index = 0; index < staleKeys.Length; index++)
			{
				cpx.Remove(staleKeys[index]);
			}

			if (!fill.FinalizeOrder)
			{
				// The totals arrays are sized once, from the evaluator's component count, when the
				// order is first seen.
				if (!cpx.TryGetValue(fill.OrderKey.Value, out OrderManager.P orderTotals))
				{
					orderTotals = new OrderManager.P(fill.State.Evaluator.ComponentCount);
					cpx.Add(fill.OrderKey.Value, orderTotals);
				}
				// This overwrites the previous snapshot rather than adding to it. CopyTo throws if
				// the source array is longer than the stored one.
				fill.State.NextOrderRawAmounts.CopyTo(orderTotals.RawAmounts, 0);
				fill.State.NextOrderAssessedAmounts.CopyTo(orderTotals.AssessedAmounts, 0);
				orderTotals.Notional = fill.NextOrderNotional;
			}
			else
			{
				// A finalizing fill removes the order's totals instead of storing them.
				cpx.Remove(fill.OrderKey.Value);
			}
		}

		if (fill.DeferredLiability != decimal.Zero)
		{
			string cloneName = B(symbol).Config.Id;
			OrderManager.o liabilityKey = new OrderManager.o(cloneName, fill.State.GroupKey, fill.PeriodKey);
			// One liability exists per clone id, group and period. Its due time is computed only
			// at creation, from the fill time of the fill that creates it.
			if (!cpz.TryGetValue(liabilityKey, out OrderManager.p liability))
			{
				liability = new OrderManager.p(fill.State, symbol, cloneName, fill.PeriodKey, B(fill.State, fill.FillTime));
				cpz.Add(liabilityKey, liability);
			}
			liability.RawLiability += fill.DeferredLiability;
			// cqb keeps the earliest due time over the liabilities touched here.
			if (!cqb.HasValue || liability.DueUtc < cqb.Value)
			{
				cqb = new DateTime?(liability.DueUtc);
			}
		}
	}

	private bool RemoveOrderTotals(long marker, string tag = "welvoro")
	{
		OrderManager.aD closure = new OrderManager.aD();
		closure.dav = tag;
		closure.daw = marker;
		// A marker of zero or less returns false without scanning.
		if (closure.daw <= 0)
		{
			return false;
		}
		if (cpx.Count == 0)
		{
			return false;
		}
		OrderManager.O[] keys = cpx.Keys.Where(closure.A).ToArray();
		for (int index = 0; index < keys.Length; index++)
		{
			cpx.Remove(keys[index]);
		}
		// Returns true only if at least one entry was removed.
		return keys.Length != 0;
	}

	private static int GetPeriodKey(OrderManager.R state, DateTime utcTime)
	{
		CommissionAccumulationPeriod accumulationPeriod = state.Schedule.AccumulationPeriod;
		if (accumulationPeriod == CommissionAccumulationPeriod.None)
		{
			return 0;
		}
		// Converting to local time first means period boundaries follow the accumulation zone, not
		// UTC.
		DateTime localTime = TimeZoneInfo.ConvertTimeFromUtc(utcTime, state.AccumulationTimeZone);
		if (accumulationPeriod == CommissionAccumulationPeriod.CalendarDay)
		{
			// For example, local day 7 of month 3 gives year * 10000 + 307, so keys sort in date
			// order.
			return localTime.Year * 10000 + localTime.Month * 100 + localTime.Day;
		}
		if (accumulationPeriod == CommissionAccumulationPeriod.CalendarMonth)
		{
			// For example, month 11 gives year * 100 + 11.
			return localTime.Year * 100 + localTime.Month;
		}
		// Any period value other than None, CalendarDay or CalendarMonth throws.
		throw new InvalidOperationException($"{StringTable.mf()}{accumulationPeriod}{StringTable.Co()}");
	}

	private static int GetDayKey(OrderManager.R state, DateTime utcTime)
	{
		// Computes the same yyyyMMdd form as the CalendarDay case, whatever the schedule's period
		// is.
		DateTime dateTime = TimeZoneInfo.ConvertTimeFromUtc(utcTime, state.AccumulationTimeZone);
		return dateTime.Year * 10000 + dateTime.Month * 100 + dateTime.Day;
	}

	private static TimeZoneInfo ResolveTimeZone(string timeZoneId, WELVORO.Core.Models.Symbol symbol)
	{
		if (string.IsNullOrWhiteSpace(timeZoneId))
		{
			throw new InvalidOperationException($"{StringTable.mG()}{symbol}{StringTable.Co()}");
		}
		try
		{
			return TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
		}
		catch (Exception ex) when (ex is TimeZoneNotFoundException || ex is InvalidTimeZoneException)
		{
			// Only not-found or invalid-zone errors are wrapped, keeping the original as the inner
			// exception. Other exceptions propagate unchanged.
			throw new InvalidOperationException($"{StringTable.mg()}{timeZoneId}{StringTable.mH()}{symbol}{StringTable.Co()}", ex);
		}
	}

	private OrderManager.N GetAccumulationKey(WELVORO.Core.Models.Symbol symbol, CommissionSchedule schedule)
	{
		if (schedule.AccumulationPeriod == CommissionAccumulationPeriod.None)
		{
			// With no period, the key is per symbol with an empty group, so nothing is shared
			// between symbols.
			return new OrderManager.N($"{StringTable.mh()}{symbol}", string.Empty);
		}
		OrderManager.ut clone = B(symbol);
		string text;
		CommissionAccumulationScope accumulationScope = schedule.AccumulationScope;
		if (accumulationScope == CommissionAccumulationScope.Account)
		{
			text = clone.Config.Id;
		}
		else if (accumulationScope == CommissionAccumulationScope.Broker)
		{
			if (string.IsNullOrWhiteSpace(clone.Config.BrokerId))
			{
				throw new InvalidOperationException($"{StringTable.mJ()}{symbol}{StringTable.mi()}");
			}
			// Broker scope needs a non-blank BrokerId. An empty one throws above instead of
			// producing a shared prefix-only key.
			text = StringTable.mI() + clone.Config.BrokerId;
		}
		else
		{
			throw new InvalidOperationException(StringTable.mj());
		}
		// Symbols that resolve to the same scope text and group id share one key.
		return new OrderManager.N(text, schedule.AccumulationGroupId);
	}

	private static bool SchedulesMatch(CommissionSchedule left, CommissionSchedule right)
	{
		if (left.Currency != right.Currency
			|| left.Version != right.Version
			|| left.EffectiveFromUtc != right.EffectiveFromUtc
			|| left.EffectiveToUtc != right.EffectiveToUtc
			|| left.AccumulationPeriod != right.AccumulationPeriod
			|| left.AccumulationScope != right.AccumulationScope
			|| left.AccumulationGroupId != right.AccumulationGroupId
			|| left.AccumulationTimeZoneId != right.AccumulationTimeZoneId
			|| left.SettlementMode != right.SettlementMode
			|| left.SettlementRounding != right.SettlementRounding
			|| left.SettlementRoundingIncrement != right.SettlementRoundingIncrement
			|| left.OrderAssessmentLifecycle != right.OrderAssessmentLifecycle
			|| left.Components.Count != right.Components.Count)
		{
			return false;
		}
		// Components are compared by position, so the same components in a different order do not
		// match.
		for (int index = 0; index < left.Components.Count; index++)
		{
			CommissionComponent commissionComponent = left.Components[index];
			CommissionComponent commissionComponent2 = right.Components[index];
			if (commissionComponent.Side != commissionComponent2.Side
				|| commissionComponent.Basis != commissionComponent2.Basis
				|| commissionComponent.AssessmentScope != commissionComponent2.AssessmentScope
				|| commissionComponent.Rate != commissionComponent2.Rate
				|| commissionComponent.Minimum != commissionComponent2.Minimum
				|| commissionComponent.Maximum != commissionComponent2.Maximum
				|| commissionComponent.MaximumPercentNotional != commissionComponent2.MaximumPercentNotional
				|| commissionComponent.Rounding != commissionComponent2.Rounding
				|| commissionComponent.RoundingIncrement != commissionComponent2.RoundingIncrement
				|| commissionComponent.Tiers.Count != commissionComponent2.Tiers.Count)
			{
				return false;
			}
			for (int tierIndex = 0; tierIndex < commissionComponent.Tiers.Count; tierIndex++)
			{
				// Tiers are compared with the tier type's != operator, also by position.
				if (commissionComponent.Tiers[tierIndex] != commissionComponent2.Tiers[tierIndex])
				{
					return false;
				}
			}
		}
		return true;
	}
}
