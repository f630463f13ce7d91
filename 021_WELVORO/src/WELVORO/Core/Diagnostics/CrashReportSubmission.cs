/*
 * Immutable record for one crash report, whose values are set only at creation.
 */
using System;

namespace WELVORO.Core.Diagnostics;

public sealed record CrashReportSubmission
{
    public string InstallationId { get; init; } = string.Empty;

    public string AppVersion { get; init; } = string.Empty;

    public string Platform { get; init; } = string.Empty;

    public string OsVersion { get; init; } = string.Empty;

    /// <summary>
    /// Any string is accepted here; nothing checks it against CrashReportKinds.All.
    /// </summary>
    public string Kind { get; init; } = string.Empty;

    public string? Source { get; init; }

    public DateTime OccurredAtUtc { get; init; }

    public string Message { get; init; } = string.Empty;

    public string? Stack { get; init; }

    public string Fingerprint { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to 1, so a report created without a count means one occurrence.
    /// </summary>
    public int Occurrences { get; init; } = 1;
}
