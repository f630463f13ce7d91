/*
 * Lease record whose nullable fields can be missing, while ApiPollMs and ApiTransactionsTop are
 * always set.
 */
namespace WELVORO.Api.Models;

public sealed record RelayMonitorRestLease(
    string LeaseId,
    string? MonitorToken,
    string? AccountId,
    long? AvgDuration,
    bool? IsConnected,
    bool? HasEverConnected,
    int ApiPollMs,
    int ApiTransactionsTop);
