/*
 * Immutable status record with connection, lease and credential fields; ConnectedAtUtc is a string
 * here, not a DateTime.
 */
namespace WELVORO.Api.Models;

public sealed record LocalBrokerRelayStatusResponse(
    bool IsOk,
    bool IsMonitorBridgeOnly,
    bool UseLocalClientAccount,
    string MonitorUrl,
    bool IsMonitorConnected,
    string MonitorApiPassword,
    string ApiPassword,
    string GlobalInfo,
    bool LeaseActive,
    string LeaseId,
    string ConnectedAtUtc,
    string ActivityTitle);
