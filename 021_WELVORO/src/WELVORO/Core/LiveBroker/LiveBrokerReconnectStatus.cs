/*
 * Immutable reconnect and forced-logout state, where None is one shared instance with no attempt,
 * no next time and no forced logout.
 */
namespace WELVORO.Core.LiveBroker;

public sealed record LiveBrokerReconnectStatus(
    int? ReconnectAttempt,
    DateTime? NextReconnectUtc,
    bool ForcedLogout,
    DateTime? ForcedLogoutAtUtc
)
{
    public static LiveBrokerReconnectStatus None { get; } = new(
        ReconnectAttempt: null,
        NextReconnectUtc: null,
        ForcedLogout: false,
        ForcedLogoutAtUtc: null);
}
