namespace A
{
    /// <summary>
    /// Match-timeout settings of the generated regular expressions: the process-wide default from
    /// the REGEX_DEFAULT_MATCH_TIMEOUT app-context value, else no timeout.
    /// </summary>
    internal static class K
    {
        internal static readonly TimeSpan apu =
            AppContext.GetData("REGEX_DEFAULT_MATCH_TIMEOUT") is TimeSpan timeout ? timeout : System.Text.RegularExpressions.Regex.InfiniteMatchTimeout;

        internal static readonly bool apv = apu != System.Text.RegularExpressions.Regex.InfiniteMatchTimeout;
    }
}
