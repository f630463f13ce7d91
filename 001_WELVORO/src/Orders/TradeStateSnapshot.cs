/*
 * Immutable versioned record grouping bracket links, orders and pending follow-up close orders.
 */
namespace Orders;
/// <summary>
/// SymbolCloses is null when omitted, so readers must handle its absence.
/// </summary>
internal sealed record TradeStateSnapshot(int Version, BracketOrder[] Links, OrderRecord[] Orders, CloseOrderRecord[] PendingFollowUps, System.Collections.Generic.Dictionary<string, long[]> SymbolCloses = null);
