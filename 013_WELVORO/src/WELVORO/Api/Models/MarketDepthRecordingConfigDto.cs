namespace WELVORO.Api.Models;

/// <summary>
/// The Market Depth recording settings as stored and exchanged: whether recording runs, the
/// number of book levels kept, the retention in days (null keeps files) and the recorded symbols.
/// </summary>
public sealed record MarketDepthRecordingConfigDto
{
    public bool Enabled { get; init; }
    public int Levels { get; init; }
    public int? RetentionDays { get; init; }
    public List<MarketDepthRecordingSymbolDto> Symbols { get; init; } = [];
}

/// <summary>One recorded symbol and the provider whose book it is taken from.</summary>
public sealed record MarketDepthRecordingSymbolDto
{
    public string Provider { get; init; } = string.Empty;
    public string Symbol { get; init; } = string.Empty;
    public bool Enabled { get; init; }
}
