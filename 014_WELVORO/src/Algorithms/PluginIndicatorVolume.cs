using WELVORO.Core.Models;

namespace WELVORO.Algorithms;

/// <summary>Classification of one volume value exposed by an SDK plugin.</summary>
public enum PluginIndicatorVolumeKind
{
    Unknown,
    TickCount,
    TradedQuantity
}

/// <summary>
/// Source-aware volume-semantics resolver shared by algorithms and host/UI adapters.
/// The SDK volume property always means plugin-exposed volume.
/// The instrument/source profile supplies the canonical unit truth.
/// </summary>
public static class PluginIndicatorVolume
{
    /// <summary>
    /// Delegates to BarVolumeSemantics so plugins and host adapters classify a symbol's volume
    /// identically.
    /// </summary>
    public static PluginIndicatorVolumeKind ResolveKind(Symbol symbol) =>
        (PluginIndicatorVolumeKind)BarVolumeSemantics.ResolveKind(symbol);
}
