/*
 * Immutable record of one execution's effect on an asset's inventory: the quantity before and
 * after, a signed gross quantity, a residual quantity, the deal, order and symbol IDs, and when it
 * happened.
 */
using System;

namespace WELVORO.Core.LiveBroker;

public sealed record LiveBrokerExecutionInventoryAdjustment
{
    public required long DealId { get; init; }
    public required long OrderId { get; init; }
    public required long SymbolId { get; init; }
    public required string Asset { get; init; }
    public required decimal BeforeQuantity { get; init; }
    public required decimal AfterQuantity { get; init; }
    public required decimal SignedGrossQuantity { get; init; }
    public required decimal ResidualQuantity { get; init; }
    public required DateTime OccurredAtUtc { get; init; }
    public string? ProviderExecutionId { get; init; }
}
