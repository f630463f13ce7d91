/*
 * Describes an algorithm type by reflection: a display name without the Algorithm suffix, its
 * namespace as the folder, its Description attribute, its editable parameters and its chart
 * indicators with the history depth they need. Defaults are read from instances made with
 * Activator.CreateInstance, so each algorithm needs a public parameterless constructor, and its
 * construction runs every time parameters or indicators are extracted. Parameter ranges are
 * computed after the step, and per-algorithm range overrides are keyed by the resolved name and
 * the property name.
 */
using System.ComponentModel;
using WELVORO.Algorithms;
using WELVORO.Api.Models;
using WELVORO.Core.Models;
using Microsoft.Extensions.Logging;

namespace App.Conversion
{
    internal static partial class AlgorithmMetadata
    {
        private const string AlgorithmSuffix = "Algorithm";

        /// <summary>The type's name without a trailing "Algorithm": MovingAverageCrossoverAlgorithm gives MovingAverageCrossover.</summary>
        private static string ResolveName(Type type) =>
            type.Name.Length > AlgorithmSuffix.Length && type.Name.EndsWith(AlgorithmSuffix, StringComparison.Ordinal)
                ? type.Name[..^AlgorithmSuffix.Length]
                : type.Name;

        private static string? ResolveFolder(Type type) => type.Namespace;

        private static string? ResolveDescription(Type type) =>
            (Attribute.GetCustomAttribute(type, typeof(DescriptionAttribute)) as DescriptionAttribute)?.Description;

        /// <summary>
        /// The public settable numeric, bool and string properties the algorithm declares itself, with the
        /// values a new instance holds as defaults and the default step and range for optimization.
        /// </summary>
        private static List<ParameterInfo> ExtractParameters(Type type)
        {
            // A fresh instance supplies the defaults, so values set in the constructor or in
            // initializers appear as DefaultValue.
            var instance = Activator.CreateInstance(type);
            var algorithmName = ResolveName(type);
            var parameters = new List<ParameterInfo>();
            foreach (var property in type.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                // Properties declared directly on AlgorithmBase are skipped, as are those without
                // a public setter or whose type is not int, decimal, double, bool or string. A
                // property from an intermediate base class still passes.
                if (property.DeclaringType == typeof(AlgorithmBase) || !property.CanWrite || property.SetMethod is not { IsPublic: true } ||
                    property.PropertyType is not { } parameterType ||
                    !(parameterType == typeof(int) || parameterType == typeof(decimal) || parameterType == typeof(double) ||
                      parameterType == typeof(bool) || parameterType == typeof(string)))
                    continue;
                // A null default, such as an unset string, is reported as an empty string.
                var defaultValue = property.GetValue(instance) ?? string.Empty;
                var step = GetDefaultStep(parameterType, defaultValue, property.Name);
                // The step is computed first because the range takes it as an input.
                var (min, max) = GetDefaultRange(algorithmName, property.Name, parameterType, defaultValue, property.Name, step);
                parameters.Add(new ParameterInfo
                {
                    Name = property.Name,
                    Type = parameterType.Name,
                    DefaultValue = defaultValue,
                    Description = (Attribute.GetCustomAttribute(property, typeof(DescriptionAttribute)) as DescriptionAttribute)?.Description,
                    Min = min,
                    Max = max,
                    Step = step
                });
            }

            return parameters;
        }

        /// <summary>The chart indicators a new instance declares, and the history depth they need.</summary>
        private static (List<AlgorithmIndicatorInfo> Indicators, int HistoryDepth) ExtractIndicators(Type type, ILogger? logger)
        {
            // This is a separate instance from the one ExtractParameters uses, so ChartIndicators
            // reflects the state right after construction.
            var algorithm = (AlgorithmBase)Activator.CreateInstance(type)!;
            return (algorithm.ChartIndicators.Select(ToIndicatorInfo).ToList(), ResolveIndicatorHistoryDepth(algorithm, logger));
        }

        internal static AlgorithmIndicatorInfo ToIndicatorInfo(ChartIndicatorDefinition definition) => new()
        {
            Key = definition.Id,
            Type = definition.GetResolvedType(),
            PanelId = definition.PanelId,
            Period = definition.Period,
            IsReplaySignal = false
        };

        /// <summary>The longest period among the declared indicators, at least the configured default depth.</summary>
        internal static int ResolveIndicatorHistoryDepth(AlgorithmBase algorithm, ILogger? logger)
        {
            var depth = new WELVORO.Core.Configuration.BacktestConfiguration().DefaultIndicatorHistoryDepth;
            foreach (var indicator in algorithm.ChartIndicators)
                depth = Math.Max(depth, new[] { indicator.Period, indicator.SlowPeriod, indicator.FastPeriod, indicator.SignalPeriod }.Max() ?? 0);
            logger?.LogDebug("Indicator history depth of {Algorithm} is {Depth}", algorithm.GetType().Name, depth);
            return depth;
        }

        /// <summary>True when the algorithm overrides a market-depth callback.</summary>
        private static bool ReadsMarketDepth(Type type) =>
            type.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                .Any(method => method.Name.Contains("MarketDepth", StringComparison.Ordinal) && method.DeclaringType != typeof(AlgorithmBase) &&
                               method.GetBaseDefinition().DeclaringType == typeof(AlgorithmBase));

        /// <summary>The lower-case words of a name, split on case changes and on what the token pattern does not match.</summary>
        private static string[] Tokenize(string name) =>
            TokenPattern.Matches(name).SelectMany(match => SplitCamelCase(match.Value)).Select(word => word.ToLowerInvariant()).ToArray();

        /// <summary>
        /// The key pairs the name from ResolveName with the property name; when no override exists,
        /// false is returned and range holds its default.
        /// </summary>
        private static bool TryGetRangeOverride(string algorithmName, string propertyName, out ParameterRange range) =>
            RangeOverrides.TryGetValue((algorithmName, propertyName), out range!);

        /// <summary>
        /// Both parts of the key are compared ignoring case, so ('Period', 'Int32') equals
        /// ('period', 'int32').
        /// </summary>
        private sealed class RangeKeyComparer : IEqualityComparer<(string Name, string Type)>
        {
            public static readonly RangeKeyComparer Instance = new();

            public bool Equals((string Name, string Type) x, (string Name, string Type) y) =>
                string.Equals(x.Name, y.Name, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Type, y.Type, StringComparison.OrdinalIgnoreCase);

            /// <summary>
            /// Hashing each part through the case-insensitive comparer keeps GetHashCode consistent
            /// with Equals, so keys that differ only in case hash alike.
            /// </summary>
            public int GetHashCode((string Name, string Type) obj) =>
                HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Name), StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Type));
        }
    }
}
