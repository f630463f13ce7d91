using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// A stored optimization's exports: its candidates as CSV, one column a parameter, and the
/// sensitivity of the target metric to each parameter value, as data or CSV. Parameter values are
/// written in one canonical text (numbers without trailing zeros, true/false, HTML-escaped text).
/// </summary>
public sealed partial class OptimizationExportService
{
    public OptimizationExportService(
        OptimizationResultSerializer resultSerializer,
        OptimizationService optimizationService,
        ILogger<OptimizationExportService> logger)
    {
        _resultSerializer = resultSerializer;
        _optimizationService = optimizationService;
        _logger = logger;
    }

    /// <summary>Every candidate of the run, best first: id, success, target metric, return, drawdown, trades, then the parameters in name order.</summary>
    public async Task<byte[]> ExportToCsvAsync(string artifactName)
    {
        var rows = await LoadRowsAsync(artifactName).ConfigureAwait(false);
        var names = rows.SelectMany(row => row.Parameters.Keys).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
        var csv = new StringBuilder();
        csv.AppendLine(string.Join(',', new[] { "BacktestId", "Success", "TargetMetric", "TotalReturnPct", "MaxDrawdownPct", "TotalTrades" }.Concat(names.Select(EscapeHtml))));
        foreach (var row in rows)
        {
            var cells = new List<string>
            {
                EscapeHtml(row.BacktestId),
                row.Success ? ParameterValueSentinel.True : ParameterValueSentinel.False,
                row.TargetMetricValue?.ToString("R", CultureInfo.InvariantCulture) ?? string.Empty,
                row.TotalReturnPct.ToString(CultureInfo.InvariantCulture),
                row.MaxDrawdownPct.ToString(CultureInfo.InvariantCulture),
                row.TotalTrades.ToString(CultureInfo.InvariantCulture)
            };
            cells.AddRange(names.Select(name => row.Parameters.TryGetValue(name, out var value) ? CanonicalizeParameterValue(value, name) : string.Empty));
            csv.AppendLine(string.Join(',', cells));
        }
        return Encoding.UTF8.GetBytes(csv.ToString());
    }

    /// <summary>
    /// For each parameter (in name order) and each of its values (numbers in numeric order), the
    /// candidates that ran with it and the mean and best metric of the successful ones.
    /// </summary>
    public async Task<List<ParameterSensitivityData>> GetParameterSensitivityAsync(string artifactName)
    {
        var rows = await LoadRowsAsync(artifactName).ConfigureAwait(false);
        var points = new List<ParameterSensitivityData>();
        foreach (var name in rows.SelectMany(row => row.Parameters.Keys).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))
        {
            var groups = rows
                .Where(row => row.Parameters.ContainsKey(name))
                .GroupBy(row => ParameterValue.FromObject(row.Parameters[name], name))
                .OrderBy(group => group.Key, new ParameterValueComparer());
            foreach (var group in groups)
            {
                var metrics = group
                    .Where(row => row.Success && row.TargetMetricValue is { } metric && double.IsFinite(metric))
                    .Select(row => row.TargetMetricValue!.Value)
                    .ToList();
                points.Add(new ParameterSensitivityData
                {
                    ParameterName = name,
                    Value = CanonicalizeParameterValue(group.First().Parameters[name], name),
                    CandidateCount = group.Count(),
                    SuccessfulCount = metrics.Count,
                    AverageTargetMetric = metrics.Count == 0 ? null : metrics.Average(),
                    BestTargetMetric = metrics.Count == 0 ? null : metrics.Max()
                });
            }
        }
        return points;
    }

    /// <summary>The sensitivity points as CSV, one row a parameter value.</summary>
    public async Task<byte[]> ExportSensitivityToCsvAsync(string artifactName)
    {
        var points = await GetParameterSensitivityAsync(artifactName).ConfigureAwait(false);
        var csv = new StringBuilder();
        csv.AppendLine("Parameter,Value,Candidates,Successful,AverageTargetMetric,BestTargetMetric");
        foreach (var point in points)
        {
            csv.AppendLine(string.Join(',',
                EscapeHtml(point.ParameterName),
                point.Value,
                point.CandidateCount.ToString(CultureInfo.InvariantCulture),
                point.SuccessfulCount.ToString(CultureInfo.InvariantCulture),
                point.AverageTargetMetric?.ToString("R", CultureInfo.InvariantCulture) ?? string.Empty,
                point.BestTargetMetric?.ToString("R", CultureInfo.InvariantCulture) ?? string.Empty));
        }
        return Encoding.UTF8.GetBytes(csv.ToString());
    }

    /// <summary>The stored run's candidates; an unknown run is KeyNotFound, one still running is refused.</summary>
    private async Task<List<OptimizationBacktestResultDto>> LoadRowsAsync(string artifactName)
    {
        if (_optimizationService.GetJob(artifactName) is { TerminalState.IsCompleted: false })
            throw new InvalidOperationException($"Optimization '{artifactName}' is still running.");
        var result = await _resultSerializer.LoadOptimizationSummaryAndRowsAsync(artifactName).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"Optimization '{artifactName}' is not stored.");
        _logger.LogDebug("Exporting {Count} candidates of optimization {OptimizationId}", result.Results.Count, artifactName);
        return result.Results;
    }

    /// <summary>Text in a cell is HTML-escaped, so a spreadsheet or page shows it and runs none of it; commas are escaped too.</summary>
    private static string EscapeHtml(string value) => WebUtility.HtmlEncode(value).Replace(",", "&#44;", StringComparison.Ordinal);

    private enum CanonicalParameterValueKind
    {
        Number,
        Boolean,
        String
    }

    private static class ParameterValueSentinel
    {
        public const string True = "true";
        public const string False = "false";
    }

    private readonly partial struct ParameterValue
    {
        private ParameterValue(CanonicalParameterValueKind kind, string equalityKey, object? scalarValue, decimal? decimalValue, double numericValue)
        {
            _kind = kind;
            _equalityKey = equalityKey;
            _scalarValue = scalarValue;
            _decimalValue = decimalValue;
            _numericValue = numericValue;
        }

        public CanonicalParameterValueKind Kind => _kind;

        /// <summary>The kind's two-character prefix ("n:", "b:", "s:") and the canonical text.</summary>
        public string EqualityKey => _equalityKey;

        public object? ScalarValue => _scalarValue;
        public decimal? DecimalValue => _decimalValue;
        public double NumericValue => _numericValue;

        public bool Equals(ParameterValue other) => string.Equals(_equalityKey, other._equalityKey, StringComparison.Ordinal);
        public override bool Equals(object? obj) => obj is ParameterValue other && Equals(other);
        public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(_equalityKey ?? string.Empty);

        private static ParameterValue From(JsonElement element, string paramName) => element.ValueKind switch
        {
            JsonValueKind.Number when element.TryGetDecimal(out var number) => From(number),
            JsonValueKind.Number => From(element.GetDouble(), element.GetRawText(), paramName),
            JsonValueKind.True => From(true),
            JsonValueKind.False => From(false),
            JsonValueKind.String => From(element.GetString()!),
            _ => throw CreateUnsupportedValueException(paramName, "JSON " + element.ValueKind)
        };

        private static ParameterValue From(long value) => From((decimal)value);
        private static ParameterValue From(ulong value) => From((decimal)value);

        /// <summary>Trailing zeros are dropped, so 2.50 and 2.5 are one value.</summary>
        private static ParameterValue From(decimal value)
        {
            var normalized = value / 1.000000000000000000000000000000000m;
            return new ParameterValue(CanonicalParameterValueKind.Number, "n:" + normalized.ToString(CultureInfo.InvariantCulture), normalized, normalized, (double)normalized);
        }

        /// <summary>A finite floating value is kept exact as a decimal where one holds it, else by its round-trip text.</summary>
        private static ParameterValue From(double value, string text, string paramName)
        {
            if (!double.IsFinite(value))
                throw CreateUnsupportedValueException(paramName, text);
            if (decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var exact))
                return From(exact);
            return new ParameterValue(CanonicalParameterValueKind.Number, "n:" + text, value, null, value);
        }

        private static ParameterValue From(bool value) =>
            new(CanonicalParameterValueKind.Boolean, "b:" + (value ? ParameterValueSentinel.True : ParameterValueSentinel.False), value, null, 0d);

        private static ParameterValue From(string value) => new(CanonicalParameterValueKind.String, "s:" + value, value, null, 0d);

        private static InvalidDataException CreateUnsupportedValueException(string paramName, string valueDescription) =>
            new($"Optimization parameter '{paramName}' holds a value that cannot be exported: {valueDescription}.");
    }
}
