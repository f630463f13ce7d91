/*
 * Advances a backtest's simulated clock through two time-driven ledgers: queued corporate actions
 * and overnight swap financing on open swap positions. Each call to AdvanceSwapFinancing first
 * drains every queued corporate action due by the given UTC timestamp. When swap financing is
 * enabled, it then charges each rollover between the last processed time and the new one. Splits
 * and cash-dividend entitlements mutate positions through the portfolio and append audit rows to a
 * shared ledger list. BuildCorporateActionLedger later returns that list in a deterministic order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WELVORO.Engine.CorporateActions;
using WELVORO.Engine.Execution;
using WELVORO.Engine.Native;
using WELVORO.Engine.Portfolio;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    private void AdvanceSwapFinancing(DateTime timestampUtc)
    {
        // Corporate actions are advanced before the swap checks below, so they still run when swap
        // financing is disabled or the timestamp has not moved forward.
        AdvanceCorporateActionTimeline(timestampUtc);
        if (!xj)
            return;

        if (timestampUtc.Kind != DateTimeKind.Utc)
            throw new InvalidOperationException("Forward swap financing advancement requires UTC timestamps.");

        // xk holds the last timestamp financing was advanced to; it is only moved at the end of
        // the method. A timestamp that is equal or earlier does nothing, so repeated calls for the
        // same time cannot charge a rollover twice.
        if (timestampUtc <= xk)
            return;

        var first = xk;
        foreach (var position in wj.GetOpenSwapPositions())
        {
            if (!xi.TryGetValue(position.Symbol, out var swapRates))
                continue;

            var swapSettings = swapRates.GetRequiredSettings(position.Symbol.Ticker);
            foreach (var businessTime in swapSettings.EnumerateRollovers(first, timestampUtc))
            {
                // Rollovers at or before the position's entry are not charged.
                if (businessTime <= position.EntryTimeUtc)
                    continue;
                // Free periods after entry are skipped. For example, with SkipSwapPeriods = 1, a
                // rollover counted as period 1 is skipped and period 2 is charged.
                if (swapSettings.CountPeriodsAfterEntry(position.EntryTimeUtc, businessTime) <= swapSettings.SkipSwapPeriods)
                    continue;

                // The multiplier scales the charge for this rollover; zero means nothing is due,
                // so no rollover is recorded.
                var wednesdayMultiplier = swapSettings.GetMultiplier(businessTime);
                if (wednesdayMultiplier == 0)
                    continue;
                if (IsSwapRolloverSuppressed(position, swapSettings, businessTime, wednesdayMultiplier))
                    continue;

                // Only the percentage method uses an annual fee rate; the pip-value method passes
                // 0.
                var feeRate = swapSettings.CalculationType == SwapCalculationType.Percentage
                    ? GetSwapAnnualFeeRate(position.Symbol, 0m)
                    : 0m;
                if (swapSettings.CalculationType == SwapCalculationType.Percentage && feeRate <= 0m)
                    throw new InvalidOperationException(
                        $"Percentage swap financing for {position.Symbol} at {businessTime:O} requires a positive annual fee rate.");

                // The managed calculation type is mapped onto the native enum; any other value
                // throws before any amount is applied.
                var amount = NativeEngine.CalculateSwapAmount(
                    swapSettings.GetRate(position.Direction),
                    position.Quantity,
                    wj.GetContractSize(position.Symbol),
                    feeRate,
                    wj.GetPipSize(position.Symbol),
                    wednesdayMultiplier,
                    swapSettings.CalculationType switch
                    {
                        SwapCalculationType.PipValue => NativeSwapCalculationType.PipValue,
                        SwapCalculationType.Percentage => NativeSwapCalculationType.Percentage,
                        _ => throw new NotSupportedException($"Unsupported swap calculation type '{swapSettings.CalculationType}'.")
                    });

                // A zero amount is still recorded for audit, but it is not applied and is not
                // added to the per-direction totals or time-weighted points.
                if (amount == 0m)
                {
                    RecordSwapRollover(position, swapSettings, businessTime, wednesdayMultiplier, feeRate, 0m, 0m);
                    continue;
                }

                // The adjustment is applied to the trade and its hedge position. Item1 is recorded
                // as the applied amount and Item2 as the amount credited to the strategy.
                var timelineApplication = wj.ApplyTradeFinancingAdjustment(
                    position.TradeId,
                    position.HedgePositionId,
                    position.Symbol,
                    amount,
                    businessTime);
                var strategyAmount = timelineApplication.Item2;

                RecordSwapRollover(
                    position,
                    swapSettings,
                    businessTime,
                    wednesdayMultiplier,
                    feeRate,
                    timelineApplication.Item1,
                    strategyAmount);
                yz.Add(new TimeWeightedTradeProfitPoint(businessTime, strategyAmount));

                // Strategy amounts and multipliers are accumulated separately for long and short
                // positions.
                if (position.Direction == TradeDirection.Long)
                {
                    yv += strategyAmount;
                    yx += wednesdayMultiplier;
                }
                else
                {
                    yw += strategyAmount;
                    yy += wednesdayMultiplier;
                }
            }
        }

        xk = timestampUtc;
    }

    private void AdvanceCorporateActionTimeline(DateTime timestampUtc)
    {
        if (yh.Count == 0)
            return;

        if (timestampUtc.Kind != DateTimeKind.Utc)
            throw new InvalidOperationException("Corporate action timeline advancement requires UTC timestamps.");

        // yk is a cursor into yh that only moves forward, so each entry is applied at most once.
        // Because the loop stops at the first entry later than timestampUtc, entries must be in
        // time order or later ones wait behind an earlier-blocked entry.
        while (yk < yh.Count && yh[yk].TimestampUtc <= timestampUtc)
        {
            // The cursor is advanced before dispatch, so an entry whose handler throws counts as
            // consumed.
            var next = yh[yk++];

            switch (next.Kind)
            {
                case CorporateActionTimelineKind.Split:
                    ApplySplitAction((HistoricalSplitAction)next.Action, next.Policy, next.SourceFingerprint);
                    break;
                case CorporateActionTimelineKind.DividendEntitlement:
                    ApplyCashDividendEntitlement((HistoricalCashDividendAction)next.Action, next.Policy, next.SourceFingerprint);
                    break;
                case CorporateActionTimelineKind.DividendPayment:
                    ApplyCashDividendPayment((HistoricalCashDividendAction)next.Action, next.Policy, next.SourceFingerprint);
                    break;
                default:
                    throw new InvalidOperationException($"Unsupported intra-mutation corporate action type '{next.Kind}'.");
            }
        }
    }

    private IReadOnlyList<CorporateActionLedgerEntry> BuildCorporateActionLedger(BacktestConfig config)
    {
        // Zero or one entries need no sorting; a copy is still returned so callers do not see
        // later additions.
        if (yj.Count < 2)
            return yj.ToArray();

        // ToDictionary throws if the config lists the same symbol twice.
        var symbolKeys = config.Symbols.ToDictionary(
            symbolConfig => symbolConfig.Symbol,
            symbolConfig => symbolConfig.Symbol.Ticker);

        // Entries are sorted by time, then by timeline kind. Any action type other than "split"
        // sorts as a dividend entitlement. Ties are broken by ordinal ticker, action id, account,
        // position and type, so the output does not depend on insertion order.
        return yj
            .OrderBy(entry => entry.EffectiveAtUtc)
            .ThenBy(entry => entry.ActionType == "split"
                ? CorporateActionTimelineKind.Split
                : CorporateActionTimelineKind.DividendEntitlement)
            .ThenBy(entry => symbolKeys.TryGetValue(entry.Symbol, out var key) ? key : string.Empty, StringComparer.Ordinal)
            .ThenBy(entry => entry.ActionId, StringComparer.Ordinal)
            .ThenBy(entry => entry.ExecutionAccountId, StringComparer.Ordinal)
            .ThenBy(entry => entry.PositionIdentity, StringComparer.Ordinal)
            .ThenBy(entry => entry.ActionType, StringComparer.Ordinal)
            .ToArray();
    }

    private void ApplySplitAction(
        HistoricalSplitAction action,
        CorporateActionPolicy policy,
        CorporateActionSourceFingerprint sourceFingerprint)
    {
        // The returned targets are the positions or orders the split mutated; their before and
        // after values feed the audit rows.
        var targets = wj.ApplyCorporateActionSplit(
            action.Symbol,
            action.SplitFrom,
            action.SplitTo,
            policy,
            action.EffectiveAtUtc);

        // Engine-side split adjustment and the applied notification run after the portfolio
        // mutation and before ledger rows are written.
        AdjustForSplit(action);
        OnCorporateActionApplied(action.EffectiveAtUtc);

        // With no targets, one account-wide row still records that the split took effect, with its
        // quantity and price fields left null.
        if (targets.Count == 0)
        {
            yj.Add(CreateSplitLedgerEntry(action, policy, sourceFingerprint, new CorporateActionSplitAuditTarget(
                "account_wide", string.Empty, 0, 0, 0, 0, "not_applicable"), auditQuantitiesAndPrices: false));
            return;
        }

        foreach (var target in targets)
            yj.Add(CreateSplitLedgerEntry(action, policy, sourceFingerprint, target, auditQuantitiesAndPrices: true));
    }

    private CorporateActionLedgerEntry CreateSplitLedgerEntry(
        HistoricalSplitAction action,
        CorporateActionPolicy policy,
        CorporateActionSourceFingerprint sourceFingerprint,
        CorporateActionSplitAuditTarget target,
        bool auditQuantitiesAndPrices) =>
            new()
            {
                ActionId = action.Id,
                ActionType = "split",
                PolicyVersion = policy.Version,
                Symbol = action.Symbol,
                ExecutionAccountId = wj.GetExecutionAccountId(action.Symbol),
                ActionSourceLabel = sourceFingerprint.SourceLabel,
                ActionSourceSha256 = sourceFingerprint.Sha256,
                PositionIdentity = target.TargetIdentity,
                EffectiveAtUtc = action.EffectiveAtUtc,
                SplitFrom = action.SplitFrom,
                SplitTo = action.SplitTo,
                SplitTargetType = target.TargetType,
                SplitMutationKind = target.MutationKind,
                QuantityBefore = auditQuantitiesAndPrices ? target.QuantityBefore : null,
                QuantityAfter = auditQuantitiesAndPrices ? target.QuantityAfter : null,
                PriceBefore = auditQuantitiesAndPrices ? target.PriceBefore : null,
                PriceAfter = auditQuantitiesAndPrices ? target.PriceAfter : null
            };

    private void ApplyCashDividendEntitlement(
        HistoricalCashDividendAction action,
        CorporateActionPolicy policy,
        CorporateActionSourceFingerprint sourceFingerprint)
    {
        var scheduleKey = (action.Symbol, action.Id);
        // The duplicate check runs before any state changes, so a repeated action id for the same
        // symbol throws without touching orders or the ledger.
        if (yi.ContainsKey(scheduleKey))
            throw new InvalidDataException($"Corporate action {action.Id} was loaded more than once.");

        var snapshots = new List<CashDividendEntitlementSnapshot>();
        var entries = new List<CorporateActionLedgerEntry>();
        var executionAccountId = wj.GetExecutionAccountId(action.Symbol);
        // One snapshot and one ledger row are built per entitled position, using the signed
        // quantity at this moment; short positions keep their sign.
        foreach (var position in wj.GetCorporateActionEntitlementPositions(action.Symbol))
        {
            var entitledAmount = NativeEngine.CalculateCorporateActionDividend(
                position.SignedQuantity,
                action.CashAmountPerShare,
                position.ContractMultiplier);
            snapshots.Add(new CashDividendEntitlementSnapshot(
                position.PositionIdentity,
                position.SignedQuantity,
                entitledAmount));
            entries.Add(new CorporateActionLedgerEntry
            {
                ActionId = action.Id,
                ActionType = "cash_dividend",
                PolicyVersion = policy.Version,
                Symbol = action.Symbol,
                ExecutionAccountId = executionAccountId,
                ActionSourceLabel = sourceFingerprint.SourceLabel,
                ActionSourceSha256 = sourceFingerprint.Sha256,
                PositionIdentity = position.PositionIdentity,
                EffectiveAtUtc = action.ExDateUtc,
                SignedEntitledQuantity = position.SignedQuantity,
                SourceAmount = entitledAmount,
                SourceCurrency = action.Currency
            });
        }

        // Capacity is reserved before open orders are adjusted, so the appends that follow that
        // adjustment do not need to grow either collection.
        yj.EnsureCapacity(yj.Count + entries.Count);
        yi.EnsureCapacity(yi.Count + 1);

        // Open orders are adjusted first, then the ledger rows and the schedule tracker are added;
        // the tracker keeps the ex-date snapshots under the (symbol, id) key.
        wj.ApplyCorporateActionCashDividendOpenOrders(action.Symbol, action.CashAmountPerShare, policy, action.ExDateUtc);
        yj.AddRange(entries);
        yi.Add(scheduleKey, new BacktestCashDividendScheduleTracker(action, snapshots));
    }
}
