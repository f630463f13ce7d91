namespace WELVORO.Api.Models;

/// <summary>
/// Service is nullable, so clients must handle a response with no service status.
/// </summary>
public sealed record MarketDepthRecordingsResponse(
    MarketDepthRecordingConfigDto Config,
    string DataRoot,
    string TimeZone,
    MarketDepthRecordingServiceStatusDto? Service,
    List<MarketDepthRecordingSymbolStatusDto> Symbols);

public sealed record MarketDepthRecordingServiceStatusDto(
    bool Installed,
    DateTime? LastHeartbeatUtc,
    long MessageCount,
    long ProtocolErrorCount,
    long StorageErrorCount,
    string Status,
    string Message);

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
/// LastWriteUnixMs counts milliseconds since the Unix epoch, unlike the DateTime fields beside it.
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
