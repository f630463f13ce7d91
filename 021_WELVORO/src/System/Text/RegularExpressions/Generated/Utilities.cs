namespace System.Text.RegularExpressions.Generated
{
    /// <summary>
    /// Match-timeout settings of the generated regular expressions: the process-wide default from
    /// the REGEX_DEFAULT_MATCH_TIMEOUT app-context value, else no timeout.
    /// </summary>
    internal static class Utilities
    {
        internal static readonly TimeSpan s_defaultTimeout =
            AppContext.GetData("REGEX_DEFAULT_MATCH_TIMEOUT") is TimeSpan timeout ? timeout : System.Text.RegularExpressions.Regex.InfiniteMatchTimeout;

        internal static readonly bool s_hasTimeout = s_defaultTimeout != System.Text.RegularExpressions.Regex.InfiniteMatchTimeout;
    }
}
