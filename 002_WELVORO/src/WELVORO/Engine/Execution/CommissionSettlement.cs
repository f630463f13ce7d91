/*
 * Immutable record of one settled commission, holding the raw liability, its amounts in source,
 * account and reporting currencies, and its due and settlement times.
 */
using System;
using System.Collections.Concurrent;

namespace WELVORO.Engine.Execution;

/// <summary>
/// As a record, two settlements whose fields all match compare equal.
/// </summary>
public sealed record CommissionSettlement(
    string ExecutionAccountId,
    string BrokerId,
    string BrokerAccountId,
    CommissionAccumulationScope AccumulationScope,
    string ScopeIdentity,
    string AccumulationGroupId,
    string ScheduleVersion,
    int PeriodKey,
    string SourceCurrency,
    decimal RawLiability,
    decimal SourceAmount,
    string AccountCurrency,
    decimal AccountAmount,
    string ReportingCurrency,
    decimal ReportingAmount,
    DateTime DueUtc,
    DateTime SettledAtUtc);
