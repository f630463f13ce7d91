namespace WELVORO.Api.Models
{
    /// <summary>
    /// One optimized parameter: either a numeric grid from Min to Max by Step, or an explicit list
    /// of DiscreteValues. ParameterType is the C# keyword of the parameter's type.
    /// </summary>
    public sealed partial class ParameterRange
    {
        public ParameterRange()
        {
        }

        public ParameterRange(decimal min, decimal max, decimal step)
        {
            Min = min;
            Max = max;
            Step = step;
        }

        public string Name { get; set; } = string.Empty;
        public string ParameterType { get; set; } = "decimal";
        public decimal? Min { get; set; }
        public decimal? Max { get; set; }
        /// <summary>The value a run starts from before the search (Min when unset).</summary>
        public decimal? Start { get; set; }
        public decimal Step { get; set; }
        public List<object>? DiscreteValues { get; set; }

        /// <summary>The discrete values converted to the parameter's type, first occurrence of each kept.</summary>
        internal object[] GetNormalizedDiscreteValues() =>
            (DiscreteValues ?? []).Select(NormalizeConfiguredValue).OfType<object>().Distinct().ToArray();

        private static decimal ToDecimal(object? value) => value switch
        {
            decimal decimalValue => decimalValue,
            int intValue => intValue,
            long longValue => longValue,
            short shortValue => shortValue,
            byte byteValue => byteValue,
            double doubleValue when double.IsFinite(doubleValue) => (decimal)doubleValue,
            float floatValue when float.IsFinite(floatValue) => (decimal)floatValue,
            _ => throw new ArgumentException($"'{value}' is not representable by a C# decimal."),
        };

        private static double ToDouble(object? value) => value switch
        {
            double doubleValue when double.IsFinite(doubleValue) => doubleValue,
            float floatValue when float.IsFinite(floatValue) => floatValue,
            decimal decimalValue => (double)decimalValue,
            int intValue => intValue,
            long longValue => longValue,
            _ => throw new ArgumentException($"'{value}' is not representable by a finite C# double."),
        };
    }
}
