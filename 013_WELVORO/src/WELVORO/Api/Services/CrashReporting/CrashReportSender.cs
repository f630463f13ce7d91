/*
 * Copies crash records from the operating system's own logs into the crash reporter. RunSweep
 * needs crash reporting to be enabled and an OS timestamp to be stored already. It asks
 * OsCrashReportScanner.Scan for reports since that timestamp, captures each one under the
 * OS-native source, and then stores the time the sweep started. The scanner reads fault entries
 * from the Windows Application event log or .ips files from a macOS folder. It reduces each record
 * to an OsCrashReport with a time, a source, a message and an optional stack.
 */
using System.Diagnostics.Eventing.Reader;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Messages = Localization.Messages;

namespace WELVORO.Api.Services.CrashReporting;

/// <summary>
/// Background service that sweeps the OS-native crash logs into the <see cref="CrashReporter"/>.
/// </summary>
/// <remarks>
/// A sweep only runs when crash reporting is enabled and a previous OS-log timestamp is known; it captures
/// every OS-native report found since that timestamp and then persists the time the sweep started.
/// </remarks>
public sealed partial class CrashReportSender : BackgroundService
{
    /// <summary>
    /// Holds the enabled flag and the stored OS timestamp, and receives every captured report.
    /// </summary>
    private readonly CrashReporter _reporter;
    private readonly IHttpClientFactory _httpClientFactory;

    private readonly ILogger<CrashReportSender> _logger;

    /// <summary>Name of the HTTP client used for crash report uploads.</summary>
    public const string HttpClientName = "welvoro-crash-reports";

    private int _sweepInFlight;

    private void RunSweep()
    {
        if (!_reporter.Enabled) return;
        var after = _reporter.ReadOsTimestamp();
        // Without a stored timestamp the method returns before scanning and persists nothing, so
        // no timestamp is ever written from here.
        if (!after.HasValue) return;
        // The start time is taken before scanning, so a fault logged while the scan runs is newer
        // than the persisted value and the next sweep reads it again.
        var sweepStartUtc = DateTime.UtcNow;
        using (var iterator = OsCrashReportScanner.Scan(after.Value).GetEnumerator())
        {
            while (iterator.MoveNext())
            {
                var report = iterator.Current;
                _reporter.Capture(CrashReportSources.OsNative, report.Source, report.Message, report.Stack, report.OccurredAtUtc);
            }
        }
        // This runs only after enumeration finishes. If Scan or Capture throws, the old timestamp
        // stays and the next sweep reads the same window again.
        _reporter.PersistOsTimestamp(sweepStartUtc);
    }
}

/// <summary>
/// Reads the <b>OS-native</b> fault logs as a supplementary crash capture path.
/// </summary>
/// <remarks>
/// Windows faults are read from the Application event log; macOS crashes are read from the
/// <c>.ips</c> files of a diagnostic reports folder. Each platform's record is reduced to the same
/// small <see cref="OsCrashReport"/>.
/// </remarks>
public static partial class OsCrashReportScanner
{
    /// <summary>
    /// Caps the reports returned by one scan on either platform.
    /// </summary>
    private const int MaxEntries = 10;
    /// <summary>
    /// Caps the frames kept from the faulting thread of one .ips report.
    /// </summary>
    private const int MaxFrames = 12;

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static IReadOnlyList<OsCrashReport> ScanWindowsAppLog(DateTime since)
    {
        // A DateTime with Unspecified kind is treated as local time here.
        var sinceUtc = since.ToUniversalTime();
        // The timestamp is formatted with the invariant culture, so the text of the query does not
        // change with the current culture.
        var query = new EventLogQuery(Messages.ApplicationLogName(), PathType.LogName,
            Messages.FaultQueryPrefix() + sinceUtc.ToString(Messages.FaultQueryTimeFormat(), System.Globalization.CultureInfo.InvariantCulture) + Messages.FaultQuerySuffix());
        var results = new List<OsCrashReport>(capacity: MaxEntries);
        using var reader = new EventLogReader(query);
        // Reading stops at the end of the log or at ten accepted reports. Records that are skipped
        // do not count toward the cap.
        for (var record = reader.ReadEvent(); record is not null && results.Count < MaxEntries; record = reader.ReadEvent())
        {
            using (record)
            {
                // Uses the current time when the record has no creation time.
                var occurredUtc = record.TimeCreated?.ToUniversalTime() ?? DateTime.UtcNow;
                // Event 1000 is read from its raw properties and needs at least eight of them.
                // Property 0 must name the app. Properties 0, 1, 3 and 4 are joined with the
                // localized labels, and 6 and 7 go through FormatHex. No stack is attached.
                if (record.Id == 1000)
                {
                    var props = record.Properties.Select(p => p.Value?.ToString() ?? "").ToArray();
                    if (props.Length < 8 || !IsWelvoroProcess(props[0])) continue;
                    var message = $"{props[0]}{Messages.VersionSeparator()}{props[1]}{Messages.FaultingModuleLabel()}{props[3]}{Messages.VersionSeparator()}{props[4]}" +
                                  $"{Messages.ExceptionCodeLabel()}{FormatHex(props[6])}{Messages.FaultOffsetLabel()}{FormatHex(props[7])}";
                    results.Add(new OsCrashReport(occurredUtc, Messages.ApplicationErrorSource(), message, Stack: null));
                    continue;
                }

                string? description;
                try
                {
                    // Formatting can throw EventLogException. That record is then skipped instead
                    // of ending the scan.
                    description = record.FormatDescription();
                }
                catch (EventLogException)
                {
                    description = null;
                }
                if (description is null) continue;

                // The process name is the first line of the description, with the localized prefix
                // removed regardless of case.
                var process = description.Split('\n', 2, StringSplitOptions.None)[0]
                    .Replace(Messages.ApplicationLinePrefix(), "", StringComparison.OrdinalIgnoreCase).Trim();
                if (!IsWelvoroProcess(process)) continue;
                var lines = description.Split('\n', StringSplitOptions.TrimEntries);
                // Uses the first line that starts with the exception-info prefix, else the third
                // line, else an empty string. The whole description becomes the stack.
                var summary = lines.FirstOrDefault(l => l.StartsWith(Messages.ExceptionInfoPrefix(), StringComparison.OrdinalIgnoreCase))
                              ?? lines.ElementAtOrDefault(2) ?? "";
                results.Add(new OsCrashReport(occurredUtc, Messages.RuntimeErrorSource(), process + Messages.SummarySeparator() + summary, description));
            }
        }
        return results;
    }

    public static IReadOnlyList<OsCrashReport> ScanMacDiagnosticReports(string folder, DateTime sinceUtc)
    {
        if (!Directory.Exists(folder)) return Array.Empty<OsCrashReport>();
        var reports = new List<OsCrashReport>();
        // Only files written strictly after sinceUtc are taken, oldest first, and the cap of ten
        // applies before the size and parse checks. With twelve new files, two of which among the
        // oldest ten are too large, eight reports come back.
        foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*.ips")
                     .Where(f => f.LastWriteTimeUtc > sinceUtc)
                     .OrderBy(f => f.LastWriteTimeUtc)
                     .Take(MaxEntries))
        {
            // Files over 4 MiB (4,194,304 bytes) are skipped without being read.
            if (file.Length > 4 * 1024 * 1024) continue;
            var parsed = ParseIps(File.ReadAllText(file.FullName), file.LastWriteTimeUtc);
            if (parsed is not null) reports.Add(parsed);
        }
        return reports;
    }

    /// <summary>
    /// Parses an <c>.ips</c> crash report: a one-line JSON header followed by a JSON body.
    /// The header gives the app, bug type and timestamp; the body gives the exception, the termination
    /// reason and the frames of the faulting thread.
    /// Returns null when the report isn't a crash of the app or can't be parsed.
    /// </summary>
    public static OsCrashReport? ParseIps(string content, DateTime fallbackTimeUtc)
    {
        // Without a newline there is no header line, so the content counts as unparsable.
        var newline = content.IndexOf('\n');
        if (newline < 0) return null;
        try
        {
            using var header = JsonDocument.Parse(content[..newline]);
            // If either part is not valid JSON, a JsonException is thrown and the method returns
            // null.
            using var body = JsonDocument.Parse(content[(newline + 1)..]);

            // The app name comes from app_name, falling back to name.
            var app = Str(header.RootElement, "app_name") ?? Str(header.RootElement, "name") ?? "";
            if (!IsWelvoroProcess(app)) return null;
            var bugType = Str(header.RootElement, "bug_type");
            var isCrash = bugType == Messages.CrashBugType() || bugType == Messages.AlternateCrashBugType();
            if (!isCrash) return null;
            var version = Str(header.RootElement, Messages.AppVersionKey()) ?? "";

            var root = body.RootElement;
            // A missing exception leaves a default element whose kind is not Object, so type
            // becomes "?" and signal stays null.
            var exception = root.TryGetProperty("exception", out var excRaw) ? excRaw : default;
            var type = exception.ValueKind == JsonValueKind.Object ? Str(exception, "type") ?? "?" : "?";
            var signal = exception.ValueKind == JsonValueKind.Object ? Str(exception, "signal") : null;
            string? reason = null;
            if (root.TryGetProperty("termination", out var termRaw) && termRaw.ValueKind == JsonValueKind.Object)
                reason = Str(termRaw, "reason");
            string[] frames;
            // Maps each image index to its source, else its fileName, else "?". Frame module
            // numbers index into this array.
            if (root.TryGetProperty(Messages.ImageListKey(), out var imagesRaw) && imagesRaw.ValueKind == JsonValueKind.Array)
                frames = imagesRaw.EnumerateArray().Select(t => Str(t, "source") ?? Str(t, "fileName") ?? "?").ToArray();
            else frames = Array.Empty<string>();
            var stack = new System.Text.StringBuilder();
            // A stack is built only when the faulting-thread value is an integer inside the
            // threads array and that thread has a frames array. Otherwise the stack stays empty
            // and becomes null.
            if (root.TryGetProperty(Messages.FaultingThreadKey(), out var faultingRaw)
                && faultingRaw.TryGetInt32(out var faulting) && faulting >= 0
                && root.TryGetProperty("threads", out var threadsRaw) && threadsRaw.ValueKind == JsonValueKind.Array
                && faulting < threadsRaw.GetArrayLength()
                && threadsRaw[faulting].TryGetProperty("frames", out var frArr) && frArr.ValueKind == JsonValueKind.Array)
            {
                foreach (var f in frArr.EnumerateArray().Take(MaxFrames))
                {
                    // A missing or out-of-range module index prints as "-".
                    string mod = f.TryGetProperty("module", out var imageRaw) && imageRaw.TryGetInt32(out var image) && image >= 0 && image < frames.Length
                        ? frames[image]
                        : "-";
                    // The offset is printed only when descriptiveText is a JSON number that fits
                    // in an Int64. Each line reads "module +offset (symbol)", and the symbol part
                    // is left out when it is absent.
                    string number = f.TryGetProperty("descriptiveText", out var text) && text.ValueKind == JsonValueKind.Number && text.TryGetInt64(out var offset)
                        ? "+" + offset.ToString(Messages.OffsetFormat(), System.Globalization.CultureInfo.InvariantCulture)
                        : "-";
                    var symbol = Str(f, "symbol");
                    stack.Append(mod).Append(" ").Append(number);
                    if (symbol is not null) stack.Append(" (").Append(symbol).Append(')');
                    stack.Append('\n');
                }
            }

            // A timestamp without a zone is taken as UTC. A missing or unparsable one falls back
            // to the file's last write time.
            var occurredUtc = DateTime.TryParse(Str(header.RootElement, "timestamp"),
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                                    out var ts)
                ? ts
                : fallbackTimeUtc;

            // Signal and termination reason are appended only when present, giving "app, version,
            // crashed: type (signal), reason" with the localized separators.
            var message = $"{app}{Messages.VersionSeparator()}{version} crashed: {type}" + (signal is null ? "" : $" ({signal})") +
                          (reason is null ? "" : Messages.TerminationSeparator() + reason);
            // TrimEnd drops the newline after the last frame.
            return new OsCrashReport(occurredUtc, CrashReportSources.MacDiagnosticReport, message, Stack: stack.Length == 0 ? null : stack.ToString().TrimEnd());
        }
        catch (JsonException) { return null; }
    }
}
