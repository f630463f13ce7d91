/*
 * Parses the numeric id that follows a recognized order-comment prefix.
 */
using System;
using System.Globalization;

namespace App.Conversion
{
    internal static partial class OrderTags
    {
        public const string MsPrefix = "MS-";
        public const string WelvoroPrefix = "WELVORO-";
        public const int DefaultLimit = 50;
        public const string ManualStrategyName = "Manual";
        public const string UnknownStrategyName = "UnknownStrategy";
        private const string ManualReverseTag = "MANUAL-REVERSE";
        private const string ManualDoubleTag = "MANUAL-DOUBLE";
        private const string RiskPrefix = "RISK-";

        /// <summary>
        /// Returns the digits between the prefix and the next dash as a positive long, or null.
        /// When requireDelimiter is false, the digits may run to the end of the string.
        /// </summary>
        public static long? ParseSuffixId(string comment, bool requireDelimiter = true)
        {
            // A prefix length of zero is treated as no match.
            int start = GetPrefixLength(comment);
            if (start == 0)
            {
                return null;
            }

            int end = comment.IndexOf('-', start);
            if (end < 0 && requireDelimiter)
            {
                return null;
            }

            ReadOnlySpan<char> span = end >= 0 ? comment.AsSpan(start, end - start) : comment.AsSpan(start);
            // NumberStyles.None accepts only digits, so a sign, a space, an empty span or zero all
            // yield null, and so does a value beyond long range.
            if (span.Length <= 0 || !long.TryParse(span, NumberStyles.None, CultureInfo.InvariantCulture, out var result) || result <= 0)
            {
                return null;
            }

            return result;
        }
    }
}
