namespace WELVORO.Core.LiveBroker;

/// <summary>Signed broker account position in integer units.</summary>
public readonly record struct LiveBrokerAccountPosition(long SymbolId, long SignedVolume, DateTime ObservedAtUtc);
