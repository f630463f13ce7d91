using System;
using WELVORO.Core.Models;

namespace WELVORO.Algorithms;

/// <summary>
/// Represents the indicator bar.
/// </summary>
public sealed record PluginIndicatorBar
{
    /// <summary>
    /// Gets the timestamp.
    /// </summary>
    public required DateTime Timestamp { get; init; }
    /// <summary>
    /// Gets the open.
    /// </summary>
    public decimal Open { get; init; }
    /// <summary>
    /// Gets the high.
    /// </summary>
    public decimal High { get; init; }
    /// <summary>
    /// Gets the low.
    /// </summary>
    public decimal Low { get; init; }
    /// <summary>
    /// Gets the close.
    /// </summary>
    public decimal Close { get; init; }
    /// <summary>
    /// Gets the tick volume.
    /// </summary>
    public long Volume { get; init; }
    /// <summary>
    /// Gets the tick volume denominator.
    /// </summary>
    public long VolumeScale { get; init; } = 1;
    /// <summary>
    /// Gets the displayed OHLCV volume.
    /// </summary>
    public decimal QuantityVolume => (decimal)Volume / VolumeScale;
    /// <summary>
    /// Gets the volume kind.
    /// </summary>
    public PluginIndicatorVolumeKind VolumeKind { get; init; }
    /// <summary>
    /// Gets the source tick count.
    /// </summary>
    public long SourceTickCount { get; init; }

    /// <summary>
    /// Creates the plugin-facing bar from the engine bar.
    /// </summary>
    public static PluginIndicatorBar FromBar(Bar bar) =>
        new()
        {
            Timestamp = bar.Timestamp,
            Open = bar.Open,
            High = bar.High,
            Low = bar.Low,
            Close = bar.Close,
            Volume = bar.Volume,
            VolumeScale = bar.VolumeScale,
            VolumeKind = (PluginIndicatorVolumeKind)bar.VolumeKind,
            SourceTickCount = bar.SourceTickCount
        };
}
