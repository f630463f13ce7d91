/*
 * Checks a backtest result's commission settlements against its execution accounts and
 * instruments, throwing on the first settlement that breaks a rule. Validate walks the settlements
 * once in list order. It checks each one against its account, its own fields, its accumulation
 * scope and its instrument schedules, then against the settlements before it. A set of composite
 * keys and the previous settlement track duplicates and order, and CompareSettlements supplies the
 * order the list must already follow.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using WELVORO.Api.Models;
using Localization;

namespace App.Conversion;

internal static partial class SettlementValidator
{
    /// <summary>
    /// Returns normally only if every settlement passes; a null settlement list is rejected
    /// outright, while an empty list passes.
    /// </summary>
    public static void Validate(BacktestResultResponse result)
    {
        ArgumentNullException.ThrowIfNull(result, Messages.Ex());

        if (result.CommissionSettlements == null)
        {
            throw new InvalidDataException(
                Messages.dI() +
                result.Id +
                Messages.EY());
        }

        // ToDictionary throws ArgumentException if two execution accounts share an id, so account
        // ids must be unique before any settlement is checked.
        var accountsById = result.ExecutionAccounts.ToDictionary(account => account.ExecutionAccountId, StringComparer.Ordinal);

        var seenKeys = new HashSet<string>(StringComparer.Ordinal);
        CommissionSettlementDto? previous = null;
        foreach (var settlement in result.CommissionSettlements)
        {
            // The settlement must name a known account and repeat that account's broker, broker
            // account and account currency exactly, and its reporting currency must be the
            // portfolio's.
            if (!accountsById.TryGetValue(settlement.ExecutionAccountId, out var account) ||
                !string.Equals(settlement.BrokerId, account.BrokerId, StringComparison.Ordinal) ||
                !string.Equals(settlement.BrokerAccountId, account.BrokerAccountId, StringComparison.Ordinal) ||
                !string.Equals(settlement.AccountCurrency, account.AccountCurrency, StringComparison.Ordinal) ||
                !string.Equals(settlement.ReportingCurrency, result.PortfolioReportingCurrency, StringComparison.Ordinal))
            {
                throw A(result, Messages.Ey());
            }

            // ScheduleVersion is capped at 64 characters. Period key and raw liability must be
            // strictly positive, while the three amounts may be zero. Both timestamps must be UTC
            // kind, and settlement must fall inside the backtest window and no later than the due
            // time.
            if (!A(settlement.SourceCurrency) ||
                !A(settlement.AccountCurrency) ||
                !A(settlement.ReportingCurrency) ||
                string.IsNullOrWhiteSpace(settlement.AccumulationGroupId) ||
                string.IsNullOrWhiteSpace(settlement.ScheduleVersion) ||
                settlement.ScheduleVersion.Length > 64 ||
                settlement.PeriodKey <= 0 ||
                settlement.RawLiability <= 0 ||
                settlement.SourceAmount < 0 ||
                settlement.AccountAmount < 0 ||
                settlement.ReportingAmount < 0 ||
                settlement.DueUtc.Kind != DateTimeKind.Utc ||
                settlement.SettledAtUtc.Kind != DateTimeKind.Utc ||
                settlement.SettledAtUtc < result.BacktestStartDate ||
                settlement.SettledAtUtc > result.BacktestEndDate ||
                settlement.SettledAtUtc > settlement.DueUtc)
            {
                throw A(result, Messages.EZ());
            }

            // Exactly two scopes are accepted, one keyed by the execution account id and one by a
            // prefix plus the broker id; the stored ScopeIdentity must equal the derived value.
            string scopeIdentity;
            var scope = settlement.AccumulationScope;
            if (scope == Messages.Ez())
            {
                scopeIdentity = settlement.ExecutionAccountId;
            }
            else if (scope == Messages.eA())
            {
                scopeIdentity = Messages.ea() + settlement.BrokerId;
            }
            else
            {
                throw A(result, Messages.eB() + settlement.AccumulationScope + Messages.CV());
            }

            if (!string.Equals(settlement.ScopeIdentity, scopeIdentity, StringComparison.Ordinal))
            {
                throw A(result, Messages.eb());
            }

            // Every instrument entry matching the source instrument yields a schedule; no match is
            // rejected, as is any schedule whose scope identity differs from the settlement's.
            var schedules = result.Instruments.Where(x => string.Equals(x.InstrumentId, settlement.SourceInstrumentId,
                                                                        StringComparison.Ordinal)).
                Select(B).
                ToList();
            if (schedules.Count == 0 ||
                schedules.Any(x => !string.Equals(x.ScopeIdentity, settlement.ScopeIdentity, StringComparison.Ordinal)))
            {
                throw A(result, Messages.eC());
            }

            // Equal currencies imply no conversion, so the amounts must match exactly: source and
            // account both EUR with amounts 10 and 10.5 is rejected.
            if ((string.Equals(settlement.SourceCurrency, settlement.AccountCurrency, StringComparison.Ordinal) &&
                 settlement.SourceAmount != settlement.AccountAmount) ||
                (string.Equals(settlement.AccountCurrency, settlement.ReportingCurrency, StringComparison.Ordinal) &&
                 settlement.AccountAmount != settlement.ReportingAmount))
            {
                throw A(result, Messages.ec());
            }

            // The null separator keeps distinct tuples from joining into the same key, e.g.
            // ("ab","c") versus ("a","bc").
            var key = string.Join(
                '\0',
                settlement.ExecutionAccountId,
                settlement.ScopeIdentity,
                settlement.AccumulationGroupId,
                settlement.ScheduleVersion,
                settlement.PeriodKey.ToString(CultureInfo.InvariantCulture));
            // A repeated key is rejected, and so is a settlement that sorts before the previous
            // one. The list must be in non-decreasing CompareSettlements order, and ties are
            // allowed.
            if (!seenKeys.Add(key) || (previous != null && CompareSettlements(previous, settlement) > 0))
            {
                throw A(result, Messages.eD());
            }

            previous = settlement;
        }
    }

    /// <summary>
    /// Orders by settlement time, then ordinal account id, scope identity, due time and group id;
    /// for equal times with accounts "A1" and "B2", the result is negative.
    /// </summary>
    private static int CompareSettlements(CommissionSettlementDto left, CommissionSettlementDto right)
    {
        var comparison = 0;
        DateTime value;
        value = left.SettledAtUtc;
        comparison = value.CompareTo(right.SettledAtUtc);
        if (comparison != 0)
        {
            return comparison;
        }

        comparison = string.Compare(left.ExecutionAccountId, right.ExecutionAccountId, StringComparison.Ordinal);
        if (comparison != 0)
        {
            return comparison;
        }

        comparison = string.Compare(left.ScopeIdentity, right.ScopeIdentity, StringComparison.Ordinal);
        if (comparison != 0)
        {
            return comparison;
        }

        value = left.DueUtc;
        comparison = value.CompareTo(right.DueUtc);
        if (comparison != 0)
        {
            return comparison;
        }

        return string.Compare(left.AccumulationGroupId, right.AccumulationGroupId, StringComparison.Ordinal);
    }
}
