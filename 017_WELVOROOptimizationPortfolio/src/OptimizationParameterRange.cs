/*
 * Describes one tunable parameter, read from JSON where unknown members are rejected and Min, Max,
 * Step and DiscreteValues must each appear even when null, and generates candidate values for it.
 * Validate checks the declaration once, and Sample and Mutate rely on those checks: they only
 * throw InvalidOperationException for a missing Min, Max or integer Step. Candidates come from one
 * of three sources. If DiscreteValues is non-empty, they come only from that list; otherwise a
 * bool parameter is a coin flip, and any other type is a numeric range that is either stepped or
 * continuous. Every value read or produced passes through ConvertFixedValue, which unwraps
 * JsonElement input and coerces it to the ParameterType.
 */
namespace WELVORO.Optimization.Portfolio;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// JSON schema definition for a single optimizable strategy parameter.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class OptimizationParameterRange
{
    /// <summary>
    /// Parameter name in canonical snake_case format.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Inclusive lower search boundary when <see cref="DiscreteValues"/> is empty.
    /// </summary>
    [JsonRequired]
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public decimal? Min { get; init; }
    /// <summary>
    /// Inclusive upper search boundary when <see cref="DiscreteValues"/> is empty.
    /// </summary>
    [JsonRequired]
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public decimal? Max { get; init; }
    /// <summary>
    /// Optional numeric quantization step. Use <c>null</c> for parameters without a fixed step contract.
    /// </summary>
    [JsonRequired]
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public decimal? Step { get; init; }
    /// <summary>
    /// Explicit candidate universe. When populated, this overrides range-based numeric sampling.
    /// </summary>
    [JsonRequired]
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public List<object>? DiscreteValues { get; init; }

    /// <summary>
    /// Parameter-type discriminator used by JSON-driven optimization. Supported values are
    /// <c>int</c>, <c>decimal</c>, <c>double</c>, <c>bool</c>, and <c>enum</c>.
    /// </summary>
    [JsonRequired]
    public string ParameterType { get; init; } = string.Empty;

    /// <summary>
    /// Validates the numeric and discrete constraints declared by the range definition.
    /// </summary>
    public void Validate(string strategyId)
    {
        // Checks run in a fixed order so later ones can assume earlier ones hold; the type is
        // known to be supported before the discrete, bool and numeric branches are chosen.
        if (string.IsNullOrWhiteSpace(Name))
            throw new System.ArgumentException($"Optimization parameter for '{strategyId}' must declare a non-empty Name.");
        if (string.IsNullOrWhiteSpace(ParameterType))
            throw new System.ArgumentException($"Optimization parameter '{Name}' for '{strategyId}' must declare a non-empty ParameterType.");
        // Rejects any surrounding whitespace or upper case, so " int" or "Int" fail here rather
        // than being reported as unsupported.
        if (!string.Equals(ParameterType, ParameterType.Trim().ToLowerInvariant(), System.StringComparison.Ordinal))
            throw new System.ArgumentException($"Optimization parameter '{Name}' for '{strategyId}' must use canonical lower-case ParameterType discriminators.");
        if (ParameterType is not ("int" or "decimal" or "double" or "bool" or "enum"))
            throw new System.ArgumentException($"Optimization parameter '{Name}' for '{strategyId}' declares unsupported ParameterType '{ParameterType}'.");

        // An empty list counts as absent, so the parameter falls through to the range rules as if
        // DiscreteValues were null.
        var discrete = DiscreteValues is { Count: > 0 };
        if (discrete)
        {
            if (Min != null || Max != null || Step != null)
                throw new System.ArgumentException($"Optimization parameter '{Name}' for '{strategyId}' may not declare Min, Max, or Step together with DiscreteValues.");
            // Converting each entry surfaces type errors now, e.g. a string entry in an int list
            // throws from ConvertInt.
            var converted = DiscreteValues!.Select(ConvertFixedValue).ToList();
            if (converted.Any(static d => d is double value && !double.IsFinite(value)))
                throw new System.ArgumentException($"Optimization parameter '{Name}' for '{strategyId}' may not contain NaN or Infinity in DiscreteValues.");
            // Duplicates are found on converted values with default equality, so for a decimal
            // parameter the JSON entries 1 and 1.0 both become 1m and are rejected.
            if (converted.Distinct().Count() != converted.Count)
                throw new System.ArgumentException($"Optimization parameter '{Name}' for '{strategyId}' may not contain duplicate DiscreteValues.");
            return;
        }
        // Without a list, a bool has only two outcomes, so no range fields are allowed.
        if (ParameterType == "bool")
        {
            if (Min != null || Max != null || Step != null)
                throw new System.ArgumentException($"Boolean optimization parameter '{Name}' for '{strategyId}' may not declare Min, Max, or Step.");
            return;
        }
        // An enum has no numeric range, so a candidate list is its only source of values.
        if (ParameterType == "enum")
            throw new System.ArgumentException($"Enum optimization parameter '{Name}' for '{strategyId}' must declare DiscreteValues.");

        if (Min == null)
            throw new System.ArgumentException($"Optimization parameter '{Name}' for '{strategyId}' must declare Min when DiscreteValues is empty.");
        if (Max == null)
            throw new System.ArgumentException($"Optimization parameter '{Name}' for '{strategyId}' must declare Max when DiscreteValues is empty.");
        if (Max.Value < Min.Value)
            throw new System.ArgumentException($"Optimization parameter '{Name}' for '{strategyId}' has Max below Min.");
        // Decimal subtraction throws OverflowException when the difference leaves the decimal
        // range, e.g. Min = -decimal.MaxValue and Max = decimal.MaxValue; it is rewrapped as an
        // ArgumentException.
        decimal rangeLength;
        try
        {
            rangeLength = Max.Value - Min.Value;
        }
        catch (System.OverflowException ex)
        {
            throw new System.ArgumentException($"Optimization parameter '{Name}' for '{strategyId}' has an invalid Min/Max range.", ex);
        }
        if (Step != null)
        {
            if (Step.Value <= 0m)
                throw new System.ArgumentException($"Optimization parameter '{Name}' for '{strategyId}' must declare a positive Step.");
            try
            {
                // The limit is long.MaxValue minus one because Sample calls NextInt64(steps + 1),
                // which must not overflow. The division itself can overflow for a tiny Step over a
                // huge range, which the catch below handles.
                if (decimal.Floor(rangeLength / Step.Value) > 9_223_372_036_854_775_806m)
                    throw new System.ArgumentException($"Optimization parameter '{Name}' for '{strategyId}' has too many stepped values to sample safely.");
            }
            catch (System.OverflowException ex)
            {
                throw new System.ArgumentException($"Optimization parameter '{Name}' for '{strategyId}' has too many stepped values to sample safely.", ex);
            }
        }
        // Int parameters need integral Min and Max within Int32 and an integral Step from 1 to
        // uint.MaxValue, matching the int and long arithmetic in Sample.
        if (ParameterType == "int")
        {
            if (Step == null)
                throw new System.ArgumentException($"Integer optimization parameter '{Name}' for '{strategyId}' must declare Step.");
            if (Min != null && (Min < int.MinValue || Min > int.MaxValue || decimal.Truncate(Min.Value) != Min.Value))
                throw new System.ArgumentException($"Integer optimization parameter '{Name}' for '{strategyId}' has an invalid Min boundary.");
            if (Max != null && (Max < int.MinValue || Max > int.MaxValue || decimal.Truncate(Max.Value) != Max.Value))
                throw new System.ArgumentException($"Integer optimization parameter '{Name}' for '{strategyId}' has an invalid Max boundary.");
            if (Step.Value < 1m || Step.Value > uint.MaxValue || decimal.Truncate(Step.Value) != Step.Value)
                throw new System.ArgumentException($"Integer optimization parameter '{Name}' for '{strategyId}' has an invalid Step.");
        }
    }

    /// <summary>
    /// Samples, mutates, and converts optimization values according to the JSON-declared
    /// fixed-value semantics. Discrete parameters select exclusively from <see cref="DiscreteValues"/>.
    /// </summary>
    public object? Sample(Random rng)
    {
        System.ArgumentNullException.ThrowIfNull(rng);

        // Each list entry is equally likely; the raw entry, often a JsonElement, is converted
        // again on every draw.
        if (DiscreteValues is { Count: > 0 })
            return ConvertFixedValue(DiscreteValues[rng.Next(DiscreteValues.Count)]);
        if (ParameterType == "bool")
            return rng.Next(0, 2) == 1;

        var min = Min ?? throw new System.InvalidOperationException($"Numeric parameter '{Name}' is missing Min.");
        var max = Max ?? throw new System.InvalidOperationException($"Numeric parameter '{Name}' is missing Max.");
        // Integer sampling picks a step index. With Min 1, Max 10, Step 4: steps = 9 / 4 = 2, and
        // offsets 0 to 2 give 1, 5 or 9, so Max is reached only when it lies on the step grid.
        if (ParameterType == "int")
        {
            var lower = decimal.ToInt32(min);
            var upper = decimal.ToInt32(max);
            var step = decimal.ToInt64(Step ?? throw new System.InvalidOperationException($"Integer parameter '{Name}' is missing Step."));
            // Widening to long keeps upper - lower from overflowing Int32, e.g. int.MaxValue -
            // int.MinValue. Because offset * step never exceeds upper - lower, the result stays
            // within [lower, upper].
            var steps = ((long)upper - lower) / step;
            var offset = rng.NextInt64(steps + 1);
            return checked((int)(lower + offset * step));
        }
        // A null or zero Step selects continuous sampling below.
        var step2 = Step ?? 0m;
        if (step2 > 0m)
        {
            // Validate capped this count so that ToInt64 and steps + 1 fit a long. With Min 0.5,
            // Max 2, Step 0.5: steps = 3, giving 0.5, 1.0, 1.5 or 2.0, then converted to decimal
            // or double.
            var steps = decimal.ToInt64(decimal.Floor((max - min) / step2));
            var offset = rng.NextInt64(steps + 1);
            return ConvertFixedValue(min + offset * step2);
        }
        // NextDouble lies in [0, 1), so values span [min, max) and Max itself is excluded;
        // precision is limited by the double drawn.
        var sampled = min + (decimal)rng.NextDouble() * (max - min);
        return ConvertFixedValue(sampled);
    }

    /// <summary>
    /// Creates one neighboring value inside the range or forces a discrete candidate change.
    /// </summary>
    public object? Mutate(Random rng, object? current)
    {
        System.ArgumentNullException.ThrowIfNull(rng);

        // Candidates are compared after conversion using object.Equals, so current must already be
        // in the converted CLR type: a boxed long 3 does not equal an int candidate 3 and would
        // not be excluded.
        if (DiscreteValues is { Count: > 0 })
        {
            var choices = DiscreteValues.Select(ConvertFixedValue).Where(v => !object.Equals(v, current)).ToList();
            // When every candidate equals current, as with a single-entry list, the first entry is
            // returned unchanged.
            if (choices.Count == 0)
                return DiscreteValues.Count == 1 ? ConvertFixedValue(DiscreteValues[0]) : ConvertFixedValue(DiscreteValues[0]);
            return choices[rng.Next(choices.Count)];
        }
        if (ParameterType == "bool")
            return !System.Convert.ToBoolean(current, CultureInfo.InvariantCulture);
        // Numeric ranges draw a fresh independent value, and current is not used.
        return Sample(rng);
    }

    /// <summary>
    /// Converts JSON, overlay, or default CLR input into the declared <see cref="ParameterType"/>.
    /// </summary>
    public object? ConvertFixedValue(object? raw)
    {
        if (raw is null)
            throw new System.ArgumentException($"Optimization parameter '{Name}' does not accept null values.");
        // JsonElement is unwrapped first because deserializing into List<object> yields
        // JsonElement items, which the converters below cannot handle directly.
        var value = raw is JsonElement element ? ConvertJsonElement(element) : raw;
        if (value is null)
            throw new System.ArgumentException($"Optimization parameter '{Name}' does not accept JSON null values.");
        var normalized = ParameterType;
        return normalized switch
        {
            "int" => ConvertInt(value),
            "decimal" => ConvertDecimal(value),
            "double" => ConvertDouble(value),
            "bool" => ConvertBool(value),
            "enum" => value as string ?? throw new System.ArgumentException($"Optimization parameter '{Name}' requires string values for enum candidates."),
            _ => throw new System.ArgumentException($"Optimization parameter '{Name}' declares unsupported ParameterType '{ParameterType}'. Supported values are int, decimal, double, bool, and enum."),
        };
    }

    /// <summary>
    /// Goes through decimal, so a whole-valued double such as 3.0 becomes 3 while 3.5 is rejected.
    /// The range check comes before ToInt32 so out-of-range values get this message.
    /// </summary>
    private static int ConvertInt(object d)
    {
        var value = ConvertDecimal(d);
        if (value != decimal.Truncate(value))
            throw new System.ArgumentException($"Optimization value '{value}' is not an exact integer.");
        if (value < int.MinValue || value > int.MaxValue)
            throw new System.ArgumentException($"Optimization value '{value}' is outside Int32 range.");
        return decimal.ToInt32(value);
    }

    private static decimal ConvertDecimal(object d)
    {
        // Convert.ToDecimal would turn true into 1 and parse numeric strings, so both are rejected
        // explicitly to keep input types strict.
        if (d is bool)
            throw new System.ArgumentException($"Optimization value '{d}' must be decimal, not bool.");
        if (d is string)
            throw new System.ArgumentException($"Optimization value '{d}' must be decimal, not string.");
        return System.Convert.ToDecimal(d, CultureInfo.InvariantCulture);
    }

    private static double ConvertDouble(object d)
    {
        if (d is bool)
            throw new System.ArgumentException($"Optimization value '{d}' must be double, not bool.");
        if (d is string)
            throw new System.ArgumentException($"Optimization value '{d}' must be double, not string.");
        // NaN and infinities can still arrive as CLR float or double values and are rejected here.
        var value = System.Convert.ToDouble(d, CultureInfo.InvariantCulture);
        if (!double.IsFinite(value))
            throw new System.ArgumentException("Optimization double must be finite.");
        return value;
    }

    private static bool ConvertBool(object d)
    {
        // Only an exact 0 or 1 in integral types or decimal is read as false or true; a double 1.0
        // or the string "true" is rejected. A JSON 1 reaches here as an int.
        return d switch
        {
            bool value => value,
            byte value when value is 0 or 1 => value == 1,
            sbyte value when value is 0 or 1 => value == 1,
            short value when value is 0 or 1 => value == 1,
            ushort value when value is 0 or 1 => value == 1,
            int value when value is 0 or 1 => value == 1,
            uint value when value is 0 or 1 => value == 1,
            long value when value is 0 or 1 => value == 1,
            ulong value when value is 0 or 1 => value == 1,
            decimal value when value == decimal.Zero || value == decimal.One => value == decimal.One,
            _ => throw new System.ArgumentException($"Optimization value '{d}' must be bool."),
        };
    }

    private static object? ConvertJsonElement(JsonElement element)
    {
        // Numbers take the narrowest fit in order: 5 becomes int, 5000000000 becomes long, 1.5
        // becomes decimal, and only values outside decimal fall back to double. Arrays and objects
        // are rejected.
        return element.ValueKind switch
        {
            System.Text.Json.JsonValueKind.String => element.GetString(),
            System.Text.Json.JsonValueKind.Number when element.TryGetInt32(out var i) => i,
            System.Text.Json.JsonValueKind.Number when element.TryGetInt64(out var l) => l,
            System.Text.Json.JsonValueKind.Number when element.TryGetDecimal(out var m) => m,
            System.Text.Json.JsonValueKind.Number => element.GetDouble(),
            System.Text.Json.JsonValueKind.True => true,
            System.Text.Json.JsonValueKind.False => false,
            System.Text.Json.JsonValueKind.Null => null,
            _ => throw new System.ArgumentException($"Optimization JSON value kind '{element.ValueKind}' is unsupported."),
        };
    }
}
