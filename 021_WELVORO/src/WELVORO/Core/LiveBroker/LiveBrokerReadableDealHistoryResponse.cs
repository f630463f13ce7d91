/*
 * Carries Base64-encoded deals together with references to unreadable deals. Both lists default to
 * empty.
 */
namespace WELVORO.Core.LiveBroker;

public sealed record LiveBrokerReadableDealHistoryResponse
{
    public List<string> DealsBase64 { get; init; } = [];

    public List<LiveBrokerUnreadableDeal> Unreadable { get; init; } = [];
}
