/*
 * Immutable per-order snapshot; OcaGroup may be omitted and then defaults to null.
 */
namespace Trading;

internal readonly record struct OrderSnapshot(
    long OrderId,
    long EntryOrderId,
    string Role,
    string OrderType,
    double? Price,
    long OpenVolume,
    long FilledVolume,
    string? OcaGroup = null);
