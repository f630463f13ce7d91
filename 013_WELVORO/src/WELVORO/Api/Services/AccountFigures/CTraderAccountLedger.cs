/*
 * Keeps one account's deals and cash flows, keyed by long ids, with balance, balance version, last
 * event time and coverage start. Reset replaces all of it from a snapshot, and TrimBefore drops
 * older records.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WELVORO.Api.Services.AccountFigures;

/// <summary>
/// In-memory per-account ledger of recorded cTrader deals and cash-flow events. Pure adapter-local
/// state: no I/O.
/// </summary>
public sealed partial class CTraderAccountLedger
{
    private decimal? _balance;
    private long? _balanceVersion;
    private DateTime? _lastEventTimeUtc;
    private DateTime? _coveredFromUtc;

    public void Reset(decimal balance, long? balanceVersion, IEnumerable<CTraderDealRecord> deals, IEnumerable<CTraderCashFlowRecord> cashFlows, DateTime? coveredFromUtc = default(DateTime?))
    {
        // Both collections are emptied first, so only the passed records remain afterwards.
        Deals.Clear();
        CashFlows.Clear();
        Balance = balance;
        BalanceVersion = balanceVersion;
        CoveredFromUtc = coveredFromUtc;
        LastEventTimeUtc = null;
        foreach (CTraderDealRecord record in deals)
        {
            Add(record);
        }
        foreach (CTraderCashFlowRecord record2 in cashFlows)
        {
            Add(record2);
        }
    }

    public void TrimBefore(DateTime utc)
    {
        // Keys are collected with ToList before any removal, so nothing is removed
        // mid-enumeration; records exactly at utc are kept.
        foreach (long dealId in Deals.Where((KeyValuePair<long, CTraderDealRecord> kv) => kv.Value.ExecutionTimeUtc < utc).Select((KeyValuePair<long, CTraderDealRecord> kv) => kv.Key).ToList())
        {
            Deals.Remove(dealId);
        }
        foreach (long cashFlowId in (from kv in CashFlows
            where kv.Value.TimeUtc < utc
            select kv.Key).ToList())
        {
            CashFlows.Remove(cashFlowId);
        }
        // Coverage only moves later: covered from 10:00, a trim at 09:00 keeps 10:00, while a trim
        // at 11:00 sets 11:00.
        if (!CoveredFromUtc.HasValue || CoveredFromUtc < utc)
        {
            CoveredFromUtc = utc;
        }
    }
}
