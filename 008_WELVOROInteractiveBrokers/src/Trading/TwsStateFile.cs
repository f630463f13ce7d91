/*
 * Immutable records holding a close order and a versioned ledger of links, in-flight references
 * and follow-ups.
 */
namespace Trading {
/// <summary>
/// Trailing parameters default to zero, false or null; Entries is an array, so record equality
/// compares it by reference.
/// </summary>
internal sealed record CloseOrder(
    long CloseOrderId,
    long Conid,
    int ClosingSide,
    long? HolderVolumeBeforeExit,
    WELVORO.Core.LiveBroker.LiveBrokerOwnedEntryDto[] Entries,
    long CreatedUtcTicks,
    long PreProtFilled = 0,
    bool IsAccountWideClose = false,
    long OutsideSharesBeforeClose = 0,
    string? ClientOrderId = null);

/// <summary>
/// The last two arrays may be null, distinct from empty.
/// </summary>
internal sealed record CloseLedger(
    int Version,
    OrderBracket[] Links,
    OrderReference[] InFlight,
    CloseOrder[] PendingFollowUps,
    CloseOrderContract[]? ContractCloses = null,
    CloseOrder[]? UnassignedFollowUps = null);
}
