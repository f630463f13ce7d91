/*
 * References a deal that could not be read, and can validate its own completeness.
 */
namespace WELVORO.Core.LiveBroker;

public sealed record LiveBrokerUnreadableDeal(
    long OrderId,
    long SymbolId,
    string Symbol,
    string Reason)
{
    /// <summary>
    /// Returns this same instance so calls can chain. Throws when OrderId is not positive, SymbolId
    /// is negative, Symbol is null or Reason is blank. An empty Symbol and a SymbolId of zero still
    /// pass.
    /// </summary>
    public LiveBrokerUnreadableDeal EnsureValid() =>
        OrderId <= 0L || string.IsNullOrWhiteSpace(Reason) || Symbol is null || SymbolId < 0L
            ? throw new InvalidDataException("LiveBroker unreadable deal reference is incomplete.")
            : this;
}
