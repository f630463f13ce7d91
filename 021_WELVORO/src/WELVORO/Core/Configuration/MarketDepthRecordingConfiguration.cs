/*
 * Settings for recording market depth: a master switch, depth levels (default 10), optional
 * retention days, and provider/symbol entries that are enabled by default.
 */
namespace WELVORO.Core.Configuration;

public sealed class MarketDepthRecordingConfiguration
{
    public bool Enabled { get; set; }

    public int Levels { get; set; } = 10;

    public List<MarketDepthRecordingSymbolConfiguration> Symbols { get; set; } = [];

    public int? RetentionDays { get; set; }
}

public sealed class MarketDepthRecordingSymbolConfiguration
{
    public string Provider { get; set; } = string.Empty;

    public string Symbol { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;
}
