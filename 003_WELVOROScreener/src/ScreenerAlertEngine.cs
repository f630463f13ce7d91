using System;
using System.Collections.Generic;
using WELVORO.Screener.Models;

namespace WELVORO.Screener;

/// <summary>
/// Evaluates <see cref="AlertRule"/>s against one screener row and decides
/// which rules fire, returning the resulting events.
///
/// Per-rule state (<see cref="AlertRuleState"/>) is in-memory, keyed by rule id
/// + row id: whether the condition held last evaluation, when the rule last
/// fired, and the bar day it last fired.
/// </summary>
public sealed class ScreenerAlertEngine
{
    private readonly IReadOnlyList<AlertRule> rules;
    private readonly Func<DateTime> clock;
    private readonly Dictionary<(string RuleId, string RowId), AlertRuleState> ruleStates = new();

    /// <summary><paramref name="clock"/> stamps <see cref="ScreenerAlertEvent.FiredAtUtc"/>;
    /// defaults to <see cref="DateTime.UtcNow"/>.</summary>
    public ScreenerAlertEngine(IReadOnlyList<AlertRule> rules, Func<DateTime>? clock = null)
    {
        // A null rule list behaves as empty.
        this.rules = rules ?? Array.Empty<AlertRule>();
        this.clock = clock ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Evaluates every rule scoped to this row, returning the events that fire
    /// this pass: the condition holds, a <see cref="AlertRule.RequireCrossover"/>
    /// rule's condition did not already hold last evaluation, the rule's debounce
    /// has passed, and the rule has not already fired on this
    /// <paramref name="barTime"/> day while its condition kept holding.
    /// <paramref name="previous"/> holds the prior bar's values.
    /// </summary>
    /// <param name="rowId">Scope id matched against `AlertRule.RowId`.</param>
    /// <param name="barTime">Its date drives the once-per-day dedup.</param>
    public IReadOnlyList<ScreenerAlertEvent> Evaluate(
        string rowId, IScreenerRowValues current, IScreenerRowValues previous, DateTime barTime)
    {
        return EvaluateInternal(rowId, current, previous, barTime, emitEvents: true);
    }

    /// <summary>
    /// The shared rule loop. With <paramref name="emitEvents"/> off it only
    /// advances the per-rule state; with <paramref name="skipUnchangedRules"/> on
    /// it skips rules whose condition operands resolve to the same values on
    /// <paramref name="current"/> and <paramref name="previous"/>.
    /// </summary>
    internal IReadOnlyList<ScreenerAlertEvent> EvaluateInternal(
        string rowId, IScreenerRowValues current, IScreenerRowValues? previous, DateTime barTime, bool emitEvents, bool skipUnchangedRules = false)
    {
        ArgumentNullException.ThrowIfNull(rowId);
        ArgumentNullException.ThrowIfNull(current);
        if (rules.Count == 0) return Array.Empty<ScreenerAlertEvent>();

        var nowUtc = clock();
        // Days come from barTime, not the clock, so replayed bars dedupe by their own date.
        var barDay = barTime.Date;
        List<ScreenerAlertEvent>? fired = null;
        foreach (var rule in rules)
        {
            if (!RuleScopesRow(rule, rowId)) continue;

            // Skipped rules keep their old LastConditionTrue. Column-ref operands always count as
            // unchanged, so a rule comparing two column refs is never evaluated on this path.
            if (skipUnchangedRules && !ReferencesChanged(rule.Condition.Left) && !ReferencesChanged(rule.Condition.Right)) continue;

            bool currentHolds = ScreenerCriteriaEvaluator.Evaluate(rule.Condition, current, previous);
            // Keyed per row as well, so a global rule tracks crossover, debounce and day
            // separately for every row.
            var stateKey = (rule.Id, rowId);
            if (!ruleStates.TryGetValue(stateKey, out var state))
            {
                state = new AlertRuleState();
                ruleStates[stateKey] = state;
            }

            var wasTrue = state.LastConditionTrue;
            state.LastConditionTrue = currentHolds; // always advance, fired or not — "was it true last evaluation?" must track reality, not just when we chose to alert

            // State-only passes record the condition but leave LastFiredUtc and LastFiredDay
            // untouched, so they never start a debounce or use up the day.
            if (!emitEvents) continue;
            if (!currentHolds) continue;
            if (rule.RequireCrossover && wasTrue) continue;
            // Debounce uses the injected clock, not barTime; a DebounceMs of zero or less never
            // blocks.
            if (state.LastFiredUtc.HasValue && (nowUtc - state.LastFiredUtc.Value).TotalMilliseconds < rule.DebounceMs) continue;
            // Once per bar day only while the condition stays true: if it went false and came
            // back, the rule can fire again on the same day.
            if (state.LastFiredDay == barDay && wasTrue) continue;

            state.LastFiredUtc = nowUtc;
            state.LastFiredDay = barDay;
            fired ??= new List<ScreenerAlertEvent>();
            fired.Add(new ScreenerAlertEvent
            {
                RowId = rowId,
                RuleId = rule.Id,
                Severity = "High",
                Message = string.IsNullOrEmpty(rule.Message) ? $"Alert {rule.Id} fired for {rowId}" : rule.Message,
                FiredAtUtc = nowUtc,
                Channels = rule.Channels.Count > 0 ? [.. rule.Channels] : [],
            });
        }
        return fired ?? (IReadOnlyList<ScreenerAlertEvent>)Array.Empty<ScreenerAlertEvent>();

        bool ReferencesChanged(CriteriaOperand operand)
        {
            if (string.Equals(operand.Kind, CriteriaOperandKinds.ColumnRef, StringComparison.OrdinalIgnoreCase))
                return false;
            var currentValue = ScreenerCriteriaEvaluator.ResolveOperand(operand, current);
            var previousValue = previous is null ? null : ScreenerCriteriaEvaluator.ResolveOperand(operand, previous);
            return currentValue != previousValue;
        }
    }

    /// <summary>
    /// A "global" rule scopes every row; a "symbol" rule scopes only the row
    /// whose id equals <see cref="AlertRule.RowId"/>.
    /// </summary>
    private static bool RuleScopesRow(AlertRule rule, string rowId)
    {
        // Scope is trimmed and case-insensitive; null or unknown scopes match no row, while the
        // RowId match is case-sensitive.
        var scope = (rule.Scope ?? string.Empty).Trim().ToLowerInvariant();
        return scope switch
        {
            "global" => true,
            "symbol" => string.Equals(rule.RowId, rowId, StringComparison.Ordinal),
            _ => false,
        };
    }

    private sealed class AlertRuleState
    {
        public bool LastConditionTrue { get; set; }

        public DateTime? LastFiredUtc { get; set; }

        public DateTime? LastFiredDay { get; set; }
    }
}
