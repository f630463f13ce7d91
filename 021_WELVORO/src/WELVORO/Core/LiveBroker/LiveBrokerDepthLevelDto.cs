/*
 * Carries a price, a size and an optional order count as one depth level.
 */
namespace WELVORO.Core.LiveBroker;

public sealed class LiveBrokerDepthLevelDto
{
    public required decimal Price { get; init; }
    public required long Size { get; init; }
    public int? OrderCount { get; init; }
}
