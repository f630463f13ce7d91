namespace WELVORO.Api.Services.CrashReporting;

/// <summary>A crash found in the operating system's own logs, reduced to when, where, what and its stack.</summary>
public sealed record OsCrashReport(DateTime OccurredAtUtc, string Source, string Message, string? Stack);
