/*
 * Declares record types for crash reporting: a UI error report and two records with no members.
 */
using System.Text.Json;

namespace WELVORO.Api.Endpoints;

public static class CrashReportingEndpoints
{
    /// <summary>
    /// Only Source and Message are non-nullable, and the other fields may be null.
    /// </summary>
    public sealed record UiErrorReport(
        string Source,
        string Message,
        string? StackTrace,
        DateTime? Timestamp,
        string? Route,
        long? DurationMs);

    /// <summary>Payloads PlatformContractJsonContext lists; they have no members.</summary>
    public sealed record CrashReportingChoice;

    public sealed record CrashReportAcceptedResponse;
}
