/*
 * Reduces optimization parameter values to canonical export strings and gives them a sort order.
 * FromObject looks at the runtime type and sends JSON elements, integer types, decimal, float,
 * double, bool and string to typed factories, rejecting null or any other type.
 * CanonicalizeParameterValue then renders the result by its kind. ParameterValueComparer sorts
 * values by kind, then sorts numbers by value, then breaks ties by ordinal equality key.
 */
using System.Globalization;
using System.Text.Json;

namespace WELVORO.Api.Services;

public sealed partial class OptimizationExportService
{
    private readonly OptimizationResultSerializer _resultSerializer;
    private readonly OptimizationService _optimizationService;
    private readonly ILogger<OptimizationExportService> _logger;

    private static string CanonicalizeParameterValue(object? value, string paramName)
    {
        var canonicalValue = ParameterValue.FromObject(value, paramName);
        // Numbers print their equality key without its first two characters, and booleans become
        // one of two sentinel values. Strings are HTML-escaped, and any other kind throws
        // InvalidDataException naming the parameter.
        return canonicalValue.Kind switch
        {
            CanonicalParameterValueKind.Number => canonicalValue.EqualityKey[2..],
            CanonicalParameterValueKind.Boolean => canonicalValue.ScalarValue is true ? ParameterValueSentinel.True : ParameterValueSentinel.False,
            CanonicalParameterValueKind.String => EscapeHtml((string)canonicalValue.ScalarValue!),
            _ => throw new InvalidDataException($"Unsupported canonical parameter kind for '{paramName}': '{canonicalValue.Kind}'.")
        };
    }

    private readonly partial struct ParameterValue : IEquatable<ParameterValue>
    {
        private readonly CanonicalParameterValueKind _kind;
        private readonly string _equalityKey;
        private readonly object? _scalarValue;
        /// <summary>
        /// May be null, and when either side of a comparison lacks it, ordering uses the double in
        /// _numericValue instead.
        /// </summary>
        private readonly decimal? _decimalValue;
        private readonly double _numericValue;

        public static ParameterValue FromObject(object? value, string paramName)
        {
            switch (value)
            {
                case JsonElement jsonElement:
                    return From(jsonElement, paramName);
                case null:
                    throw CreateUnsupportedValueException(paramName, "null");
                case byte byteValue:
                    return From(byteValue);
                case sbyte sbyteValue:
                    return From(sbyteValue);
                case short shortValue:
                    return From(shortValue);
                case ushort ushortValue:
                    return From(ushortValue);
                case int intValue:
                    return From(intValue);
                case uint uintValue:
                    return From(uintValue);
                case long longValue:
                    return From(longValue);
                case ulong ulongValue:
                    return From(ulongValue);
                case decimal decimalValue:
                    return From(decimalValue);
                case float floatValue:
                    // Float and double also pass their round-trip text in the invariant culture,
                    // so a value gives the same string under any machine locale.
                    return From(floatValue, floatValue.ToString("R", CultureInfo.InvariantCulture), paramName);
                case double doubleValue:
                    return From(doubleValue, doubleValue.ToString("R", CultureInfo.InvariantCulture), paramName);
                case bool boolValue:
                    return From(boolValue);
                case string stringValue:
                    return From(stringValue);
                default:
                    // FullName can be null for some types, so the short Name is used in the
                    // message instead.
                    throw CreateUnsupportedValueException(paramName, value.GetType().FullName ?? value.GetType().Name);
            }
        }
    }

    private sealed class ParameterValueComparer : IComparer<ParameterValue>
    {
        public int Compare(ParameterValue left, ParameterValue right)
        {
            if (left.Kind == right.Kind)
            {
                if (left.Kind == CanonicalParameterValueKind.Number)
                {
                    var result = CompareNumeric(left, right);
                    if (result != 0)
                        return result;
                }

                // Reached for non-numbers and for numbers that are equal by value. Distinct keys
                // still get a fixed ordinal order, and only identical keys return 0.
                return string.CompareOrdinal(left.EqualityKey, right.EqualityKey);
            }

            // Values of different kinds never interleave; they are ordered by the enum value of
            // their kind.
            return left.Kind.CompareTo(right.Kind);
        }

        private static int CompareNumeric(ParameterValue left, ParameterValue right)
        {
            // Decimal comparison is exact and avoids double rounding when both sides carry a
            // decimal; if either lacks one, the pair is compared as doubles.
            if (left.DecimalValue.HasValue && right.DecimalValue.HasValue)
                return left.DecimalValue.Value.CompareTo(right.DecimalValue.Value);

            return left.NumericValue.CompareTo(right.NumericValue);
        }
    }
}
