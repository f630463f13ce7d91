/*
 * Record holding a lease id, connect time, lease list and polling settings.
 */
namespace WELVORO.Api.Models;

/// <summary>
/// Leases stays mutable and is compared by reference in record equality.
/// </summary>
public sealed record RelayMonitorRestClient(
    string LeaseId,
    DateTime ConnectedAtUtc,
    List<RelayMonitorRestLease> Leases,
    int MonitorPollMs,
    int MonitorTransactionsTop,
    int MonitorClosedOrdersTop,
    int MonitorPositionsTop,
    long LocalLeaseTtlSeconds,
    long EarlyDisconnectWindowSeconds,
    double TransactionSummaryCacheSeconds);
