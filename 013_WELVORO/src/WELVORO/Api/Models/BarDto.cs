using WELVORO.Core.Models;

namespace WELVORO.Api.Models;

/// <summary>A bar as the API serves and stores it: the engine bar with its symbol and timeframe as text.</summary>
public sealed record BarDto
{
    public string InstrumentId { get; init; } = string.Empty;
    public string Symbol { get; init; } = string.Empty;
    public string Timeframe { get; init; } = string.Empty;
    public DateTime Timestamp { get; init; }
    public decimal Open { get; init; }
    public decimal High { get; init; }
    public decimal Low { get; init; }
    public decimal Close { get; init; }
    public long Volume { get; init; }
    public long VolumeScale { get; init; } = 1;
    public BarVolumeKind VolumeKind { get; init; }
    public decimal? VolumeWeightedAveragePrice { get; init; }
    public long SourceTickCount { get; init; }

    /// <summary>The volume in quantity units: the stored volume divided by its scale.</summary>
    public decimal QuantityVolume => Volume / (decimal)VolumeScale;

    public static BarDto FromBar(Bar bar, WELVORO.Core.Models.Timeframe timeframe) => new()
    {
        Symbol = bar.Symbol.ToString(),
        Timeframe = timeframe.ToString(),
        Timestamp = bar.Timestamp,
        Open = bar.Open,
        High = bar.High,
        Low = bar.Low,
        Close = bar.Close,
        Volume = bar.Volume,
        VolumeScale = bar.VolumeScale,
        VolumeKind = bar.VolumeKind,
        VolumeWeightedAveragePrice = bar.VolumeWeightedAveragePrice,
        SourceTickCount = bar.SourceTickCount
    };
}
