/*
 * Builds a summary of the best backtest for an optimization job, turns a parameter dictionary into
 * an order-independent text key, and computes an arithmetic mean that resists overflow.
 * SummarizeBestBacktest reads the job's results and summaries under the job's lock, preferring a
 * result tied to the exact best-parameter instance and falling back to summaries.
 * SerializeParameters sorts entries by key and writes each key and value through AppendCacheToken,
 * which tags every value with a one-letter type marker. AppendJsonElement maps JSON values onto
 * the same markers as the matching CLR values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Api.Services;

namespace Analytics.Series
{
#pragma warning disable MA0048
    internal static partial class ParameterComparer
    {
        /// <summary>
        /// Returns null when the job has no best parameters; otherwise returns the DTO for the
        /// first matching result, then the first matching summary, then the job's completed
        /// summary, each chosen by ordinal order of CompletedAtUtc.
        /// </summary>
        public static OptimizationBestBacktestSummaryDto? SummarizeBestBacktest(
            OptimizationJob job
        )
        {
            ArgumentNullException.ThrowIfNull(job);
            // Results, Summaries and BestParameters are all read while holding SyncRoot, so the
            // checks and the picks see one consistent state of the job.
            lock (job.SyncRoot)
            {
                if (job.BestParameters == null)
                    return null;
                // ReferenceEquals matches only the very dictionary instance stored as
                // BestParameters; a result holding an equal but separate dictionary is not chosen.
                // Failed results and results with no backtest are skipped.
                OptimizationBacktestResult? bestResult =
                    job
                        .Results.Where(result =>
                            result.BestBacktest != null
                            && result.BestBacktest.Failed != true
                            && result.Parameters != null
                            && ReferenceEquals(result.Parameters, job.BestParameters)
                        )
                        .OrderBy(
                            result => result.CompletedAtUtc,
                            StringComparer.Ordinal
                        )
                        .FirstOrDefault();
                if (bestResult != null)
                    return ToBestBacktestDto(bestResult.ToSummary());
                // This fallback ignores parameter identity and takes the first non-failed summary
                // with a completion time. If none qualifies, the job's completed summary is used,
                // and that may be null too.
                OptimizationBacktestSummary? bestSummary =
                    job
                        .Summaries.Where(result =>
                            result.Failed != true
                            && result.CompletedAtUtc != null
                            && job.BestParameters != null
                        )
                        .OrderBy(
                            result => result.CompletedAtUtc,
                            StringComparer.Ordinal
                        )
                        .FirstOrDefault()
                    ?? job.CompletedSummary?.BestBacktest;
                // bestSummary may still be null here and is passed on to ToBestBacktestDto as it
                // is.
                return ToBestBacktestDto(bestSummary);
            }
        }

        /// <summary>
        /// Two dictionaries with the same entries give the same string whatever their insertion
        /// order, because entries are sorted by key with an ordinal comparer. An empty dictionary
        /// gives an empty string.
        /// </summary>
        public static string SerializeParameters(
            IReadOnlyDictionary<string, object?> parameters
        )
        {
            if (parameters.Count == 0)
                return string.Empty;
            // The capacity of 24 characters per entry is only an initial size guess; the builder
            // grows as needed.
            StringBuilder builder = new(parameters.Count * 24);
            foreach (
                KeyValuePair<string, object?> item in parameters.OrderBy(
                    entry => entry.Key,
                    StringComparer.Ordinal
                )
            )
            {
                AppendCacheToken(builder, item.Key);
                // Each entry is written as key, '=', value token, ';'. For example, {b: 2, a:
                // true} is written with a first: a's key, "=1;", then b's key, "=I2;".
                builder.Append('=');
                AppendCacheToken(builder, item.Value);
                builder.Append(';');
            }
            return builder.ToString();
        }

        /// <summary>
        /// Keeps a running sum divided by the largest magnitude seen so far, so very large values
        /// do not overflow while they are added. For example, with 2 then 4: after 2, scale is 2
        /// and scaledSum is 1; at 4, scaledSum becomes 1 × (2/4) + 1 = 1.5 and scale becomes 4; the
        /// result is 1.5 / 2 × 4 = 3.
        /// </summary>
        public static double ComputeScaledMean(IEnumerable<double> values)
        {
            double scale = 0;
            double scaledSum = 0;
            int count = 0;
            foreach (double value in values)
            {
                // NaN or an infinity throws before it can affect the sum.
                if (!double.IsFinite(value))
                {
                    throw new ArgumentException(
                        "Withdrawal rate values must be finite.",
                        nameof(values)
                    );
                }
                count++;
                double absoluteValue = Math.Abs(value);
                // When a new largest magnitude appears, the earlier sum is rescaled to the new
                // scale and the new value adds exactly ±1.
                if (absoluteValue > scale)
                {
                    scaledSum =
                        scale != 0
                            ? scaledSum * (scale / absoluteValue) + Math.CopySign(1.0, value)
                            : Math.CopySign(1.0, value);
                    scale = absoluteValue;
                }
                else if (scale > 0)
                {
                    scaledSum += value / scale;
                }
            }
            // An empty sequence throws instead of returning a value; a sequence of only zeros
            // returns 0.
            if (count == 0)
                throw new ArgumentException(
                    "Withdrawal rate is unavailable for every simulation.",
                    nameof(values)
                );
            return scale == 0 ? 0 : scaledSum / count * scale;
        }

        private static void AppendCacheToken(StringBuilder builder, object? value)
        {
            if (value is JsonElement element)
            {
                AppendJsonElement(builder, element);
                return;
            }
            if (value is null)
            {
                builder.Append('N');
                return;
            }
            // Case order matters: numbers, DateTime and enums also implement IFormattable, so
            // their specific cases must come before that broader case.
            switch (value)
            {
                case string text:
                    builder.Append('S');
                    AppendCacheToken(builder, text);
                    break;
                case bool flag:
                    builder.Append(flag ? '1' : '0');
                    break;
                // All integer types share the 'I' marker, so an int 5 and a long 5 give the same
                // token.
                case byte:
                case sbyte:
                case short:
                case ushort:
                case int:
                case uint:
                case long:
                case ulong:
                    builder.Append('I');
                    builder.Append(
                        Convert.ToString(
                            value,
                            CultureInfo.InvariantCulture
                        )
                    );
                    break;
                // Comparing with zero maps both 0 and -0 to "0". Other values use the round-trip
                // "R" format, so distinct values give distinct text.
                case float number:
                    builder
                        .Append('F')
                        .Append(
                            number == 0
                                ? "0"
                                : number.ToString(
                                    "R",
                                    CultureInfo.InvariantCulture
                                )
                        );
                    break;
                case double number:
                    builder
                        .Append('D')
                        .Append(
                            number == 0
                                ? "0"
                                : number.ToString(
                                    "R",
                                    CultureInfo.InvariantCulture
                                )
                        );
                    break;
                // Decimal text keeps trailing zeros, so 1.0m and 1.00m give different tokens.
                case decimal number:
                    builder
                        .Append('M')
                        .Append(
                            number.ToString(
                                CultureInfo.InvariantCulture
                            )
                        );
                    break;
                case DateTime dateTime:
                    builder
                        .Append('T')
                        .Append(
                            dateTime.ToString(
                                "O",
                                CultureInfo.InvariantCulture
                            )
                        );
                    break;
                case DateTimeOffset dateTimeOffset:
                    builder
                        .Append('O')
                        .Append(
                            dateTimeOffset.ToString(
                                "O",
                                CultureInfo.InvariantCulture
                            )
                        );
                    break;
                // The token holds the enum's type name and its numeric value, not its member name.
                case Enum enumValue:
                    builder.Append('E');
                    AppendCacheToken(
                        builder,
                        value.GetType().FullName ?? value.GetType().Name
                    );
                    builder
                        .Append(':')
                        .Append(
                            Convert.ToUInt64(
                                enumValue,
                                CultureInfo.InvariantCulture
                            )
                        );
                    break;
                // Other formattable values use the type name and invariant default formatting, so
                // the output does not depend on the current culture.
                case IFormattable formattable:
                    builder.Append('X');
                    AppendCacheToken(
                        builder,
                        value.GetType().FullName ?? value.GetType().Name
                    );
                    builder
                        .Append(':')
                        .Append(
                            formattable.ToString(
                                null,
                                CultureInfo.InvariantCulture
                            )
                        );
                    break;
                // Any other object is identified by its type name and its ToString text.
                default:
                    builder.Append('X');
                    AppendCacheToken(
                        builder,
                        value.GetType().FullName ?? value.GetType().Name
                    );
                    builder.Append(':');
                    AppendCacheToken(
                        builder,
                        value.ToString() ?? string.Empty
                    );
                    break;
            }
        }

        /// <summary>
        /// Uses the same markers as AppendCacheToken, so a JSON number 5 and a boxed int 5 both
        /// give "I5", and JSON true and a bool true both give "1".
        /// </summary>
        private static void AppendJsonElement(
            StringBuilder builder,
            JsonElement element
        )
        {
            switch (element.ValueKind)
            {
                // Objects and arrays are written as their raw JSON text, so differences in
                // whitespace or property order give different tokens.
                case JsonValueKind.Object:
                    builder.Append('J');
                    AppendCacheToken(builder, element.GetRawText());
                    break;
                case JsonValueKind.Array:
                    builder.Append('J');
                    AppendCacheToken(builder, element.GetRawText());
                    break;
                case JsonValueKind.String:
                    builder.Append('S');
                    AppendCacheToken(builder, element.GetString() ?? string.Empty);
                    break;
                case JsonValueKind.Number:
                    // An integer is tried first, then a decimal; a double is used only for numbers
                    // that fit neither of those.
                    if (element.TryGetInt64(out long integer))
                    {
                        builder
                            .Append('I')
                            .Append(
                                integer.ToString(CultureInfo.InvariantCulture)
                            );
                    }
                    else if (element.TryGetDecimal(out decimal number))
                    {
                        builder
                            .Append('M')
                            .Append(
                                number.ToString(CultureInfo.InvariantCulture)
                            );
                    }
                    else
                    {
                        double decimalNumber = element.GetDouble();
                        builder
                            .Append('D')
                            .Append(
                                decimalNumber == 0
                                    ? "0"
                                    : decimalNumber.ToString(
                                        "R",
                                        CultureInfo.InvariantCulture
                                    )
                            );
                    }
                    break;
                case JsonValueKind.True:
                    builder.Append('1');
                    break;
                case JsonValueKind.False:
                    builder.Append('0');
                    break;
                case JsonValueKind.Null:
                // Undefined is treated the same as JSON null and a CLR null.
                case JsonValueKind.Undefined:
                    builder.Append('N');
                    break;
                default:
                    AppendCacheToken(builder, element.GetRawText());
                    break;
            }
        }
    }
#pragma warning restore MA0048
}
