/*
 * Pulls the JSON payload out of a cTrader HTML backtest report, checks it against fixed shape and
 * consistency rules, and can write it to a JSON file. ExtractJson finds the single marked element,
 * takes the text up to the next closing script tag, and passes it to ValidateJson, which parses it
 * and runs Validate. MaterializeJsonAsync and FindSingleCompletedHtmlReport both go through
 * ExtractJson, so a report that fails any check is never written or returned. No state is kept
 * between calls.
 */
using System.Text;
using System.Text.Json;

namespace WELVORO.CTrader.Backtesting;

public static class CTraderBacktestReportArtifact
{
    const string ElementMarker = "id=\"backtesting-report\"";
    const string HtmlTerminator = "</script>";

    public static string ExtractJson(string html)
    {
        ArgumentNullException.ThrowIfNull(html);

        var markerIndex = html.IndexOf(ElementMarker, StringComparison.Ordinal);
        if (markerIndex < 0)
        {
            throw new InvalidDataException("HTML report did not contain the native backtesting data element.");
        }

        // A second marker anywhere after the first is rejected, so the slice cannot quietly pick
        // one of two payloads.
        if (html.IndexOf(ElementMarker, markerIndex + ElementMarker.Length, StringComparison.Ordinal) >= 0)
        {
            throw new InvalidDataException("HTML report contained more than one native backtesting data element.");
        }

        // The '>' found here closes the opening tag that holds the marker, so any attributes after
        // the marker are skipped; in <script id="backtesting-report"
        // type="application/json">{...}</script> the content starts right after the '>' that
        // follows the type attribute.
        var contentStart = html.IndexOf('>', markerIndex + ElementMarker.Length);
        if (contentStart < 0)
        {
            throw new InvalidDataException("HTML backtesting data element has no opening tag delimiter.");
        }

        contentStart++;
        // The terminator is matched ignoring case, so </SCRIPT> also ends the element, while the
        // marker itself must match exactly.
        var terminatorIndex = html.IndexOf(
            HtmlTerminator,
            contentStart,
            StringComparison.OrdinalIgnoreCase);
        if (terminatorIndex < 0)
        {
            throw new InvalidDataException("HTML backtesting data element did not close.");
        }

        // Trimming means a payload made only of whitespace counts as empty.
        var json = html[contentStart..terminatorIndex].Trim();
        if (json.Length == 0)
        {
            throw new InvalidDataException("HTML backtesting data element was empty.");
        }

        ValidateJson(json);
        return json;
    }

    public static void ValidateJson(string json)
    {
        ArgumentNullException.ThrowIfNull(json);

        // Parse throws JsonException on malformed text, and the using disposes the document, which
        // holds pooled buffers, once validation ends.
        using var document = JsonDocument.Parse(json);
        Validate(document.RootElement);
    }

    public static async Task MaterializeJsonAsync(
        string htmlPath,
        string jsonPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(htmlPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(jsonPath);

        var htmlText = await File.ReadAllTextAsync(htmlPath, Encoding.UTF8, cancellationToken)
            .ConfigureAwait(false);
        var json = ExtractJson(htmlText);

        // Resolving to a full path gives a bare name like "out.json" a directory part; the null
        // case only arises for a root path.
        var destinationPath = Path.GetFullPath(jsonPath);
        var destinationDirectory = Path.GetDirectoryName(destinationPath)
            ?? throw new InvalidOperationException("Json output path has no directory");
        Directory.CreateDirectory(destinationDirectory);

        // The temporary file sits in the destination directory under a dot-prefixed name with a
        // random GUID, so parallel writers to the same target do not collide and the move stays
        // within one directory.
        var temporaryPath = Path.Combine(
            destinationDirectory,
            $".{Path.GetFileName(destinationPath)}.{Guid.NewGuid():N}.tmp");

        try
        {
            // The JSON is written without a byte-order mark.
            await File.WriteAllTextAsync(
                    temporaryPath,
                    json,
                    new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
                    cancellationToken)
                .ConfigureAwait(false);
            // The destination is replaced only after the whole text has reached the temporary
            // file, and overwrite lets an existing file be replaced.
            File.Move(temporaryPath, destinationPath, overwrite: true);
        }
        finally
        {
            try
            {
                // After a successful move the temporary path no longer exists and File.Delete does
                // nothing, while after a failure this removes the leftover file.
                File.Delete(temporaryPath);
            }
            catch
            {
                // Preserve the original extraction or move failure.
            }
        }
    }

    public static string FindSingleCompletedHtmlReport(string writableAlgoFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(writableAlgoFolder);

        var fullWritableFolder = Path.GetFullPath(writableAlgoFolder);
        var reportFolder = Path.Combine(fullWritableFolder, "BacktestResults");
        if (!Directory.Exists(reportFolder))
        {
            throw new FileNotFoundException(
                "cTrader did not create the native HTML report folder.",
                reportFolder);
        }

        // Subfolders are searched too, and anything other than exactly one .html file, zero or
        // several, fails with the count in the message.
        var reports = Directory
            .EnumerateFiles(reportFolder, "*.html", SearchOption.AllDirectories)
            .ToArray();
        if (reports.Length != 1)
        {
            throw new InvalidDataException(
                "Expected exactly one native HTML report after cTrader tester shutdown, " +
                $"found {reports.Length} in '{reportFolder}'.");
        }

        var content = File.ReadAllText(reports[0], Encoding.UTF8);
        // The extracted JSON is discarded; the call only proves the report holds a valid payload
        // before its path is returned.
        ExtractJson(content);
        return reports[0];
    }

    static void Validate(JsonElement root)
    {
        // The first stage requires each property to exist with the expected JSON kind, so a
        // missing property and a wrong kind such as a string progress both end in the same schema
        // error.
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("report", out var report) ||
            report.ValueKind != JsonValueKind.Object ||
            !report.TryGetProperty("strategy", out var strategy) ||
            strategy.ValueKind != JsonValueKind.String ||
            !report.TryGetProperty("timeframe", out var timeframe) ||
            timeframe.ValueKind != JsonValueKind.String ||
            !report.TryGetProperty("progress", out var progress) ||
            progress.ValueKind != JsonValueKind.Number ||
            !report.TryGetProperty("serverTimeOffset", out var serverTimeOffset) ||
            serverTimeOffset.ValueKind != JsonValueKind.Number ||
            !report.TryGetProperty("initialBalance", out var initialBalance) ||
            initialBalance.ValueKind != JsonValueKind.Number ||
            !report.TryGetProperty("period", out var period) ||
            period.ValueKind != JsonValueKind.Object ||
            !period.TryGetProperty("start", out var start) ||
            start.ValueKind != JsonValueKind.Number ||
            !period.TryGetProperty("end", out var end) ||
            end.ValueKind != JsonValueKind.Number ||
            !report.TryGetProperty("BacktestResults", out var results) ||
            results.ValueKind != JsonValueKind.Object ||
            !results.TryGetProperty("name", out var resultsName) ||
            resultsName.ValueKind != JsonValueKind.String ||
            !root.TryGetProperty("meta", out var meta) ||
            meta.ValueKind != JsonValueKind.Object ||
            !meta.TryGetProperty("metricCount", out var metricCountElement) ||
            metricCountElement.ValueKind != JsonValueKind.Object ||
            !metricCountElement.TryGetProperty("value", out var metricCountValue) ||
            metricCountValue.ValueKind != JsonValueKind.Number ||
            !meta.TryGetProperty("progress", out var expectedProgressElement) ||
            expectedProgressElement.ValueKind != JsonValueKind.Object ||
            !expectedProgressElement.TryGetProperty("value", out var expectedProgress) ||
            expectedProgress.ValueKind != JsonValueKind.Number ||
            !root.TryGetProperty("summary", out var summary) ||
            summary.ValueKind != JsonValueKind.Object ||
            !summary.TryGetProperty("metrics", out var metrics) ||
            metrics.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("Validation artifact failed the accepted native schema checks.");
        }

        // The second stage checks values. Example: metricCount 3 with four metrics entries fails,
        // and start 1000 with end 1000 fails because start must be strictly earlier. GetDecimal
        // and GetInt64 throw FormatException when a number does not fit, such as a fractional
        // start.
        if (string.IsNullOrWhiteSpace(strategy.GetString()) ||
            string.IsNullOrWhiteSpace(timeframe.GetString()) ||
            string.IsNullOrWhiteSpace(resultsName.GetString()) ||
            !metricCountValue.TryGetInt32(out var metricCount) ||
            metricCount < 0 ||
            metrics.GetArrayLength() != metricCount ||
            progress.GetDecimal() != expectedProgress.GetDecimal() ||
            start.GetInt64() >= end.GetInt64())
        {
            throw new InvalidDataException("Validation artifact failed the accepted native consistency checks.");
        }
    }
}
