namespace Orders;
/// <summary>
/// The last three parameters are optional, defaulting to false, zero and null.
/// </summary>
internal sealed record CloseOrderRecord(long CloseOrderId, string CloseAlpacaOrderId, long SymbolId, string Symbol, int ClosingSide, decimal HolderBeforeClose, OrderFill[] Entries, PositionCloseRecord[] RestorableProtections, long CreatedTicks, bool IsAccountWideClose = false, decimal OutsideSharesBeforeClose = 0, string ClientOrderId = null);
