/*
 * Defines the response records for market depth recording: a top-level response bundles the
 * settings, the recorder status and one row per symbol, and each symbol row lists its files with
 * their coverage.
 */
namespace WELVORO.Api.Models;

/// <summary>The recording settings with their source and version, the recorder's state and one row a symbol.</summary>
public sealed record MarketDepthRecordingsResponse
{
    /// <summary>
    /// Initializers give each member an empty default, so an object built without setting them
    /// never holds null here.
    /// </summary>
    public MarketDepthRecordingConfigDto Config { get; init; } = new();
    public string ConfigSource { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public MarketDepthRecordingServiceStatusDto Status { get; init; } = new();
    public List<MarketDepthRecordingSymbolStatusDto> Symbols { get; init; } = [];
}

public enum MarketDepthRecordingServiceState
{
    /// <summary>
    /// First member, with value zero, so a status created without setting State reports Stopped.
    /// </summary>
    Stopped,
    Running,
    InitializationFailed
}

public sealed record MarketDepthRecordingServiceStatusDto
{
    public MarketDepthRecordingServiceState State { get; init; }
    public string? Error { get; init; }
    public bool Running { get; init; }
    public DateTime? StartedAtUtc { get; init; }
    public long EventsWritten { get; init; }
    public long EventsDropped { get; init; }
    public long EventsRejected { get; init; }
}

public sealed record MarketDepthRecordingSymbolStatusDto(
    string Symbol,
    string DisplaySymbol,
    bool Configured,
    string? Provider,
    string? Format,
    DateTime? FirstRecordedAtUtc,
    long TotalFiles,
    long TotalBytes,
    long LineCount,
    DateTime? LastWriteTimeUtc,
    DateTime? NowExchangeTime,
    List<MarketDepthRecordingFileDto> Files);

/// <summary>
/// One recorded file of a symbol, with its size, timing, span, coverage entries and line count.
/// </summary>
public sealed record MarketDepthRecordingFileDto(
    string FilePath,
    long Size,
    long LastWriteUnixMs,
    DateTime? FirstQualifiedAtUtc,
    DateTime? FirstRecordedAtUtc,
    double SpanMinutes,
    List<ManualForwardDepthCoverageDto> Coverage,
    int LineCount,
    bool Complete,
    string Summary);
