/*
 * Builds descriptive metadata for an algorithm type by reflection: BuildAlgorithmInfo combines its
 * folder, description, parameters, indicators and replay outputs into one AlgorithmInfo, or
 * returns null if any step throws. The default step and range helpers suggest tuning bounds for a
 * parameter from its type, default value and name, and a per-algorithm override table takes
 * precedence. IsKnownIndicatorName and HasKnownSuffix classify member names by tokenising them and
 * checking the tokens against fixed word sets. All lookup tables are static, read-only after type
 * initialisation, and compare strings ordinally.
 */
using WELVORO.Api.Models;
using Microsoft.Extensions.Logging;
using System.Text.RegularExpressions;

namespace App.Conversion
{
    internal static partial class AlgorithmMetadata
    {
        /// <summary>
        /// Compiled once and matched culture-invariantly.
        /// </summary>
        private static readonly Regex TokenPattern = new(Localization.Messages.bC(), RegexOptions.CultureInvariant);
        /// <summary>
        /// Tokens that make IsKnownIndicatorName reject a name, unless one of its earlier positive
        /// checks has already accepted it.
        /// </summary>
        private static readonly HashSet<string> ExcludedTokens = new(StringComparer.Ordinal)
        {
            Localization.Messages.bc(), Localization.Messages.bD(), Localization.Messages.bd(), Localization.Messages.BX(), Localization.Messages.bE(),
            Localization.Messages.be(), Localization.Messages.bF(), Localization.Messages.bf(), Localization.Messages.bG(), Localization.Messages.bg(),
            Localization.Messages.bH(), Localization.Messages.bh(), Localization.Messages.bI(), Localization.Messages.bi(), Localization.Messages.bJ(),
            Localization.Messages.bj()
        };

        /// <summary>
        /// A name with at least one of these tokens counts as an indicator, provided no excluded
        /// token is also present.
        /// </summary>
        private static readonly HashSet<string> IndicatorTokens = new(StringComparer.Ordinal)
        {
            Localization.Messages.bK(), Localization.Messages.bk(), Localization.Messages.bL(), Localization.Messages.bl(), Localization.Messages.bM(),
            Localization.Messages.bm(), Localization.Messages.bN(), Localization.Messages.Bw(), Localization.Messages.bn(), Localization.Messages.bO(),
            Localization.Messages.bo(), Localization.Messages.bP(), Localization.Messages.bp(), Localization.Messages.bQ(), Localization.Messages.bq(),
            Localization.Messages.bR(), Localization.Messages.br(), Localization.Messages.bS(), Localization.Messages.bs(), Localization.Messages.bT(),
            Localization.Messages.bt(), Localization.Messages.bU(), Localization.Messages.bu(), Localization.Messages.bV(), Localization.Messages.bv(),
            Localization.Messages.bW(), Localization.Messages.bw(), Localization.Messages.bX(), Localization.Messages.bx(), Localization.Messages.bY(),
            Localization.Messages.by(), Localization.Messages.bZ(), Localization.Messages.bz(), Localization.Messages.CA(), Localization.Messages.Ca(),
            Localization.Messages.CB(), Localization.Messages.Cb(), Localization.Messages.CC(), Localization.Messages.Cc(), Localization.Messages.CD(),
            Localization.Messages.Cd()
        };

        /// <summary>
        /// Keys are (name, type) pairs compared through RangeKeyComparer. GetDefaultRange consults
        /// this table first, so a matching entry replaces every computed bound, including the bool
        /// and string cases.
        /// </summary>
        private static readonly Dictionary<(string Name, string Type), ParameterRange> RangeOverrides = new(RangeKeyComparer.Instance)
        {
            [(Localization.Messages.CE(), Localization.Messages.Ce())] = new(decimal.Zero, decimal.One, decimal.One),
        };

        public static AlgorithmInfo? BuildAlgorithmInfo(Type type, ILogger? logger = null, string? folderOverride = null)
        {
            try
            {
                // An explicit folderOverride wins over the folder resolved from the type.
                string? folder = folderOverride ?? ResolveFolder(type);
                string? description = ResolveDescription(type);
                List<ParameterInfo> parameters = ExtractParameters(type);
                // The indicator list feeds the replay-output list, the declared lines and the
                // returned Indicators, so it is computed once here.
                var (indicators, historyDepth) = ExtractIndicators(type, logger);
                string? name = ResolveName(type);
                // Keys of replay-signal indicators, deduplicated case-insensitively and kept in
                // first-seen order and spelling.
                List<string> replayOutputs = indicators.Where(indicator => indicator.IsReplaySignal).Select(indicator => indicator.Key).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                List<AlgorithmDeclaredLineInfo> declaredLines = WELVORO.Api.Services.ManualForwardDeclaredIndicators.Lines(indicators);
                return new AlgorithmInfo
                {
                    Name = name,
                    Description = description ?? name + Localization.Messages.BD(),
                    Folder = folder,
                    Parameters = parameters,
                    Indicators = indicators,
                    ConsumesMarketDepth = ReadsMarketDepth(type),
                    IndicatorHistoryDepth = historyDepth,
                    DeclaresReplaySignal = replayOutputs.Count > 0,
                    ReplaySignalOutputs = replayOutputs,
                    DeclaredLines = declaredLines,
                    DeclaredLinesText = WELVORO.Api.Services.ManualForwardDeclaredIndicators.Text(declaredLines.Select(line => line.IndicatorDeclaration).ToList())
                };
            }
            catch (Exception ex)
            {
                // Any exception from the steps above ends up here. The failure is logged with the
                // type's full name only when a logger was passed, and the caller gets null rather
                // than a partial result.
                if (logger != null)
                    logger.LogWarning(ex, Localization.Messages.Bd(), type.FullName);
                return null;
            }
        }

        /// <summary>
        /// Starts a new word at each uppercase letter that follows collected text, so "MaxLength"
        /// gives ["Max", "Length"], "ABc" gives ["A", "Bc"], and an empty string gives an empty
        /// array.
        /// </summary>
        private static string[] SplitCamelCase(string text)
        {
            List<string> words = [];
            string current = string.Empty;
            string source = text;
            for (int index = 0; index < source.Length; index++)
            {
                char character = source[index];
                if (char.IsUpper(character) && current.Length > 0)
                {
                    words.Add(current);
                    current = character.ToString();
                }
                else
                    current += character;
            }
            if (current.Length > 0)
                words.Add(current);
            return words.ToArray();
        }

        /// <summary>
        /// For double and decimal, a default with magnitude below 1 yields a step one decade finer
        /// than its leading digit, times 5. For example, 0.25 gives floor(log10 0.25) - 1 = -2, so
        /// the step is 0.05, and 0.05 gives 0.005. Zero, non-finite or larger magnitudes fall back
        /// to 0.1 or 0.5 depending on the name.
        /// </summary>
        private static decimal GetDefaultStep(Type parameterType, object defaultValue, string parameterName)
        {
            if (parameterType == typeof(double) || parameterType == typeof(decimal))
            {
                double magnitude;
                if (defaultValue is decimal decimalValue)
                    magnitude = (double)Math.Abs(decimalValue);
                else if (defaultValue is double doubleValue && double.IsFinite(doubleValue))
                    magnitude = Math.Abs(doubleValue);
                else
                    magnitude = 0d;

                if (magnitude > 0d && magnitude < 1d)
                {
                    int exponent = (int)Math.Floor(Math.Log10(magnitude)) - 1;
                    return new decimal(5) * (decimal)Math.Pow(10d, exponent);
                }

                return parameterName.Contains(Localization.Messages.BO(), StringComparison.OrdinalIgnoreCase)
                    ? new decimal(1, 0, 0, false, 1)
                    : new decimal(5, 0, 0, false, 1);
            }

            if (parameterType == typeof(bool))
                return decimal.One;

            // Int defaults up to 20 step by 1, defaults from 21 to 100 by 5, and larger ones by 1.
            // An int parameter whose default is not boxed as int also gets 1.
            if (parameterType == typeof(int) && defaultValue is int intValue)
            {
                if (intValue <= 20) return decimal.One;
                if (intValue <= 100) return new decimal(5);
                return decimal.One;
            }

            return decimal.One;
        }

        private static (decimal? Min, decimal? Max) GetDefaultRange(string algorithmName, string propertyName, Type parameterType, object defaultValue, string parameterName, decimal step)
        {
            if (TryGetRangeOverride(algorithmName, propertyName, out ParameterRange range))
                return (range.Min, range.Max);
            if (parameterType == typeof(bool))
                return (decimal.Zero, decimal.One);
            if (parameterType == typeof(string))
                return (null, null);

            // A default of any other runtime type, including null, is replaced by 20 or 10
            // depending on the parameter name.
            decimal value;
            if (defaultValue is int intValue)
                value = intValue;
            else if (defaultValue is decimal decimalValue)
                value = decimalValue;
            else if (defaultValue is double doubleValue)
                value = (decimal)doubleValue;
            else
                value = parameterName.Contains(Localization.Messages.Bo(), StringComparison.OrdinalIgnoreCase) ? new decimal(20) : new decimal(10);

            if (parameterType == typeof(int))
            {
                // The window extends at least 5 below and above the default. For example, default
                // 14 with step 1 gives 9 to 19.
                decimal span = Math.Max(step * new decimal(5), new decimal(5));
                // The floor is 1 only for a default of at least 1 on a name with a known suffix.
                // For example, default 3 then gives min max(1, -2) = 1 and max 8. A negative
                // default is never clamped: -3 gives -8 to 2.
                decimal lowest = value >= decimal.One && HasKnownSuffix(parameterName) ? decimal.One : decimal.Zero;
                decimal min = value < decimal.Zero ? value - span : Math.Max(lowest, value - span);
                decimal max = value + Math.Max(step * new decimal(5), new decimal(5));
                return (min, max);
            }

            if (parameterType == typeof(decimal) || parameterType == typeof(double))
            {
                // Half-width is the larger of 5 steps and half the default's magnitude, or 1 when
                // the default is zero.
                decimal halfWidth = Math.Max(step * new decimal(5), value == decimal.Zero ? decimal.One : Math.Abs(value) * new decimal(5, 0, 0, false, 1));
                decimal min = value - halfWidth;
                decimal max = value + halfWidth;
                // A positive default never gets a minimum of zero or below: min is raised by whole
                // steps to the first step above zero. For example, value 2 with step 0.5 gives
                // -0.5 to 4.5, then min becomes -0.5 + 0.5 × 2 = 0.5. Value 0.25 with step 0.05
                // raises min from 0 to 0.05.
                if (value > decimal.Zero && min <= decimal.Zero)
                    min += step * (Math.Floor(-min / step) + decimal.One);
                return (min, max);
            }

            // Types other than bool, string, int, decimal and double get no suggested bounds.
            return (null, null);
        }

        internal static bool IsKnownIndicatorName(string name)
        {
            // A name that yields no tokens is never treated as an indicator.
            string[] tokens = Tokenize(name);
            if (tokens.Length == 0) return false;

            string lower = name.ToLowerInvariant();
            // The checks run in order, and the substring and token matches above the exclusion
            // test accept a name even if it also holds an excluded token. Substring checks use the
            // lowercased whole name, while the token checks need exact token matches.
            if (lower.Contains(Localization.Messages.BP(), StringComparison.Ordinal)) return true;
            if (lower.Contains(Localization.Messages.Bp(), StringComparison.Ordinal)) return true;
            if (tokens.Contains(Localization.Messages.BQ())) return true;
            // Only the last token is compared here.
            if (tokens[^1] == Localization.Messages.Bq()) return true;
            if (tokens.Contains(Localization.Messages.BR())) return true;
            if (tokens.Contains(Localization.Messages.Br())) return true;
            if (tokens.Any(ExcludedTokens.Contains)) return false;
            return tokens.Any(IndicatorTokens.Contains);
        }

        internal static bool HasKnownSuffix(string name)
        {
            string lower = name.ToLowerInvariant();
            // Any of these substrings in the lowercased name rules out a known suffix before
            // tokenising.
            if (new[] { Localization.Messages.BS(), Localization.Messages.Bs(), Localization.Messages.BT(), Localization.Messages.Bt(), Localization.Messages.BU(), Localization.Messages.Bu(), Localization.Messages.BV(), Localization.Messages.Bv(), Localization.Messages.BW(), Localization.Messages.BP(), Localization.Messages.Bw(), Localization.Messages.BX() }.Any(keyword => lower.Contains(keyword, StringComparison.Ordinal)))
                return false;

            string[] tokens = Tokenize(name);
            if (tokens.Length == 0) return false;

            var suffixes = new[] { Localization.Messages.Bx(), Localization.Messages.BY(), Localization.Messages.By(), Localization.Messages.BZ(), Localization.Messages.Bz(), Localization.Messages.bA(), Localization.Messages.ba(), Localization.Messages.bB(), Localization.Messages.bb() };
            // Only the final token decides, matched exactly against the suffix list.
            return suffixes.Contains(tokens[^1]);
        }
    }
}
