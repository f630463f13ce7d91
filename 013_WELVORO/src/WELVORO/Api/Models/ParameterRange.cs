/*
 * Describes one tunable parameter as either a list of discrete configured values or a numeric Min
 * to Max range stepped by Step, and checks and counts the values it yields. Validate returns an
 * error message or null. It checks the type keyword first, then either the discrete list (each
 * entry converted to the declared type, no duplicates) or the range bounds with type-specific
 * rules, and finally defers to RangeValues.ValidateRange. GetValueCount runs Validate first and
 * throws on any error, so its counting paths can assume a well-formed parameter. Discrete entries
 * may arrive as JsonElement values; NormalizeJsonValue unwraps them and NormalizeConfiguredValue
 * converts them to the declared type so that equal values compare equal.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Analytics.Series;

namespace WELVORO.Api.Models
{
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    public sealed partial class ParameterRange
    {
        /// <summary>
        /// Discrete lists are counted here; ranges are counted by RangeValues.CountValues, whose
        /// result must fit a positive int.
        /// </summary>
        public int GetValueCount()
        {
            if (Validate() is string error)
                throw new ArgumentException(error, nameof(ParameterRange));

            var values = DiscreteValues;

            // Validate has already rejected an empty list and any duplicates after normalization,
            // so this distinct count equals the number of entries.
            if (values != null && values.Count > 0)
                return DiscreteValues.Select(NormalizeConfiguredValue).Distinct().Count();

            var valueCount = RangeValues.CountValues(this);

            // A count of zero or less, or one above int.MaxValue, is reported as an overflow
            // rather than truncated, so the checked cast below cannot throw.
            if (valueCount <= 0 || valueCount > int.MaxValue)
                throw new OverflowException($"Parameter '{Name}' produces {valueCount.ToString(CultureInfo.InvariantCulture)} values, which '{nameof(GetValueCount)}' cannot return.");

            return checked((int)valueCount);
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure wins; the type keyword comes first
        /// because later steps branch on it.
        /// </summary>
        public string? Validate()
        {
            // The keyword must already be trimmed and lowercase, so "Int" or " int" is rejected
            // here rather than matched.
            if (string.IsNullOrWhiteSpace(ParameterType) ||
                !string.Equals(ParameterType, ParameterType.Trim().ToLowerInvariant(), StringComparison.Ordinal))
            {
                return $"Parameter '{Name}' ParameterType must be a non-empty lowercase C# primitive keyword.";
            }

            var type = GetSupportedParameterType();
            if (type == null)
                return $"Parameter '{Name}' ParameterType '{ParameterType}' must be a supported C# primitive keyword.";

            if (DiscreteValues != null)
            {
                if (DiscreteValues.Count == 0)
                    return $"Parameter '{Name}' DiscreteValues must not be empty.";

                // A Step of 0 counts as unset, so a discrete list may leave Step at its default.
                if (Min.HasValue || Max.HasValue || Step != 0)
                    return $"Parameter '{Name}' must not set Min, Max or Step when DiscreteValues are provided.";

                // Normalizing each entry both proves it converts to the declared type and yields
                // the values compared for duplicates; the first failing index is reported with the
                // conversion's message.
                var normalizedValues = new List<object?>(DiscreteValues.Count);

                for (var i = 0; i < DiscreteValues.Count; i++)
                {
                    try
                    {
                        normalizedValues.Add(NormalizeConfiguredValue(DiscreteValues[i]));
                    }
                    catch (Exception ex) when (ex is ArgumentException or InvalidCastException or FormatException or OverflowException)
                    {
                        return $"Parameter '{Name}' DiscreteValues[{i}] {ex.Message}";
                    }
                }

                // Duplicates are judged on converted values, so for a bool parameter JSON true and
                // 1 both become true and are rejected.
                if (normalizedValues.Distinct().Count() != normalizedValues.Count)
                    return $"Parameter '{Name}' DiscreteValues must not contain duplicate values.";

                return null;
            }

            // Strings have no numeric bounds, so a string parameter can only be a list.
            if (type == "string")
                return $"Parameter '{Name}' ParameterType 'string' requires DiscreteValues.";

            if (!Min.HasValue && !Max.HasValue)
                return $"Parameter '{Name}' must set either DiscreteValues or Min and Max.";

            if (!Min.HasValue)
                return $"Parameter '{Name}' Min is required when DiscreteValues are not provided.";

            if (!Max.HasValue)
                return $"Parameter '{Name}' Max is required when DiscreteValues are not provided.";

            if (Min.Value > Max.Value)
                return $"Parameter '{Name}' Min ({Min.Value}) must be less than or equal to Max ({Max.Value}).";

            // The difference is computed only so that a span too wide for the type throws
            // OverflowException here instead of later, during counting.
            try
            {
                _ = Max.Value - Min.Value;
            }
            catch (OverflowException)
            {
                return $"Parameter '{Name}' range between Min and Max is too large.";
            }

            if (Step <= 0)
                return $"Parameter '{Name}' Step must be greater than 0.";

            var min = Min.Value;
            var max = Max.Value;

            // A bool range may only be 0 to 0, 1 to 1 or 0 to 1 with Step 1; Min above Max was
            // already rejected.
            if (type == "bool" &&
                (min < 0 || min > 1 || max < 0 || max > 1 ||
                 min != decimal.Truncate(min) || max != decimal.Truncate(max) || Step != 1))
            {
                return $"Parameter '{Name}' bool range must use Min and Max of 0 or 1 and a Step of 1.";
            }

            // Fractional bounds or steps are rejected, e.g. Step 0.5 on an int range.
            if (type == "int" &&
                (min != decimal.Truncate(min) || max != decimal.Truncate(max) || Step != decimal.Truncate(Step)))
            {
                return $"Parameter '{Name}' int range must use whole numbers for Min, Max and Step.";
            }

            if (type == "int" && (min < int.MinValue || max > int.MaxValue))
                return $"Parameter '{Name}' int range must lie within the bounds of a C# int.";

            // Remaining range rules are left to RangeValues.ValidateRange, which returns null or a
            // message.
            return RangeValues.ValidateRange(this);
        }

        /// <summary>
        /// Throws ArgumentException, InvalidCastException, FormatException or OverflowException on
        /// a bad entry; Validate catches these and turns them into messages.
        /// </summary>
        private object? NormalizeConfiguredValue(object? value)
        {
            if (value == null)
                throw new ArgumentException("DiscreteValues entries must not be null.", nameof(value));

            // Double parameters read JSON numbers straight as double, bypassing the int, long and
            // decimal attempts in NormalizeJsonValue.
            if (ParameterType == "double" && value is JsonElement json && json.ValueKind == JsonValueKind.Number)
                return ToDouble(json.GetDouble());

            var normalized = NormalizeJsonValue(value);
            // A JSON null unwraps to null, so it is caught here as well as in the direct null
            // check.
            if (normalized == null)
                throw new ArgumentException("DiscreteValues entries must not be null.", nameof(value));

            switch (GetSupportedParameterType())
            {
                case "string":
                    if (normalized is string text)
                        return text;
                    throw new ArgumentException("DiscreteValues entries must be strings.", nameof(value));
                case "bool":
                    return ToBoolean(normalized);
                case "int":
                    return ToInt32(normalized);
                case "decimal":
                    return ToDecimal(normalized);
                case "double":
                    return ToDouble(normalized);
                default:
                    throw new ArgumentException($"Unsupported ParameterType '{ParameterType}'.", nameof(ParameterType));
            }
        }

        /// <summary>
        /// Matches only the five exact lowercase keywords and returns null for anything else.
        /// </summary>
        private string? GetSupportedParameterType()
        {
            return ParameterType switch
            {
                "int" => "int",
                "string" => "string",
                "decimal" => "decimal",
                "double" => "double",
                "bool" => "bool",
                _ => null
            };
        }

        /// <summary>
        /// Goes through decimal, rejecting out-of-range and fractional values: 3.0 becomes 3, while
        /// a value converting to 3.5 fails the Truncate test.
        /// </summary>
        private static int ToInt32(object? value)
        {
            var decimalValue = ToDecimal(value);
            if (decimalValue < int.MinValue || decimalValue > int.MaxValue || decimalValue != decimal.Truncate(decimalValue))
                throw new ArgumentException($"'{decimalValue}' is not representable by a C# int.");

            return decimal.ToInt32(decimalValue);
        }

        /// <summary>
        /// Accepts a bool, an integral value of any width that is exactly 0 or 1, or a decimal
        /// equal to 0 or 1; anything else, such as 2 or the string "true", throws.
        /// </summary>
        private static bool ToBoolean(object? value)
        {
            switch (value)
            {
                case bool booleanValue:
                    return booleanValue;
                case sbyte numericValue when numericValue is 0 or 1:
                    return numericValue == 1;
                case byte numericValue when numericValue <= 1:
                    return numericValue == 1;
                case short numericValue when numericValue is 0 or 1:
                    return numericValue == 1;
                case ushort numericValue when numericValue is 0 or 1:
                    return numericValue == 1;
                case int numericValue when numericValue is 0 or 1:
                    return numericValue == 1;
                case uint numericValue when numericValue is 0 or 1:
                    return numericValue == 1;
                case long numericValue when numericValue is 0 or 1:
                    return numericValue == 1;
                case ulong numericValue when numericValue is 0 or 1:
                    return numericValue == 1;
                // Decimal equality ignores scale, so 1.0m matches decimal.One and 0.00m matches
                // zero.
                case decimal numericValue when numericValue == decimal.Zero:
                    return false;
                case decimal numericValue when numericValue == decimal.One:
                    return true;
            }

            throw new ArgumentException($"'{value}' is not representable by a C# bool.");
        }

        /// <summary>
        /// Values that are not JsonElement pass through unchanged; JSON numbers become the
        /// narrowest of int, long, decimal or double that reads them.
        /// </summary>
        private static object? NormalizeJsonValue(object? value)
        {
            if (value is not JsonElement json)
                return value;

            switch (json.ValueKind)
            {
                case JsonValueKind.String:
                    return json.GetString();
                case JsonValueKind.Number:
                    // For example, 5 becomes int, 3000000000 becomes long, 0.25 becomes decimal,
                    // and 1e300, which decimal cannot hold, becomes double.
                    if (json.TryGetInt32(out var intValue))
                        return intValue;
                    if (json.TryGetInt64(out var integerValue))
                        return integerValue;
                    if (json.TryGetDecimal(out var decimalValue))
                        return decimalValue;
                    return json.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.Null:
                    return null;
                // Objects and arrays cannot be parameter values and are rejected.
                default:
                    throw new ArgumentException($"Unsupported JSON ValueKind '{json.ValueKind}'.");
            }
        }
    }
}
