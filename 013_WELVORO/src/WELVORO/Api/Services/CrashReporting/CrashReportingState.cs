namespace WELVORO.Api.Services.CrashReporting;

/// <summary>
/// A payload PlatformContractJsonContext lists; no file of the first commit names its members.
/// </summary>
public sealed record CrashReportingState;
