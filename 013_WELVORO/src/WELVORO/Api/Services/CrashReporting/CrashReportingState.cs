namespace WELVORO.Api.Services.CrashReporting;

/// <summary>
/// A payload PlatformContractJsonContext lists; it has no members.
/// </summary>
public sealed record CrashReportingState;
