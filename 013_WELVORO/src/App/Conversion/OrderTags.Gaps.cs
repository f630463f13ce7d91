namespace App.Conversion
{
    /// <summary>The prefix checks that the order-tag parsers and the live position matcher call.</summary>
    internal static partial class OrderTags
    {
        /// <summary>The length of the session prefix (MS- or WELVORO-) the comment starts with, else 0.</summary>
        private static int GetPrefixLength(string? comment)
        {
            if (string.IsNullOrEmpty(comment))
                return 0;
            if (comment.StartsWith(MsPrefix, StringComparison.Ordinal))
                return MsPrefix.Length;
            if (comment.StartsWith(WelvoroPrefix, StringComparison.Ordinal))
                return WelvoroPrefix.Length;
            return 0;
        }

        /// <summary>A label that a session wrote: a session prefix followed by its positive id and a '-'.</summary>
        public static bool IsSessionLabel(string? label)
            => label is not null && ParseSuffixId(label) is not null;
    }
}
