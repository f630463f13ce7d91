using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace WELVORO.Core.Diagnostics;

/// <summary>
/// Scrubs crash text (exception messages, stack traces, log lines) before it is persisted to
/// the spool or uploaded. Credentials, tokens, e-mail addresses, user directory names, money
/// values and long identifier runs are redacted, and the result is truncated to a bound.
/// </summary>
public static partial class CrashReportScrubber
{
    public const int MaxMessageLength = 2048;

    public const int MaxStackLength = 16 * 1024;

    public const int MaxShortFieldLength = 120;

    /// <summary>
    /// The marker counts toward maxLength, not on top of it.
    /// </summary>
    private const string Truncated = "…[truncated]";

    /// <summary>
    /// Tab, LF and CR are kept, since Fingerprint splits on the newlines.
    /// </summary>
    [GeneratedRegex(@"[\u0000-\u0008\u000B\u000C\u000E-\u001F\u007F]")]
    private static partial Regex ControlChars();

    [GeneratedRegex(@"(?i)(\b[a-z][a-z0-9+.-]*://)[^/\s@:""'<>]+:[^/\s@""'<>]*@")]
    private static partial Regex UrlUserInfo();

    [GeneratedRegex(@"(?i)\b(bearer|basic)\s+[A-Za-z0-9._~+/=-]{8,}")]
    private static partial Regex AuthorizationSchemes();

    [GeneratedRegex(@"eyJ[A-Za-z0-9_-]{5,}\.[A-Za-z0-9_-]{5,}\.[A-Za-z0-9_-]*")]
    private static partial Regex JwtLikeTokens();

    [GeneratedRegex(@"(?i)(\b(?:https?|wss?)://[^\s?#""'<>]+)\?[^\s""'<>]*")]
    private static partial Regex UrlQueryString();

    /// <summary>
    /// Credential and PII keywords as keys (quoted or not) anywhere in text: covers both
    /// exception messages ("password=x") and log properties.
    /// </summary>
    [GeneratedRegex(
        @"(?i)\b(password|passwd|pwd|passphrase|secret|client[_-]?secret|token|access[_-]?token|refresh[_-]?token|id[_-]?token|api[_-]?key|apikey|authorization|cookie|set-cookie|session[_-]?id|sessionid|credential|credentials|private[_-]?key|signature|otp|code[_-]?verifier)\b(\s*[""']?\s*[:=]\s*[""']?)([^\s""',;&}\]]+)")]
    private static partial Regex CredentialKeyValue();

    [GeneratedRegex(@"(?i)\b[a-z0-9._%+-]+@[a-z0-9.-]+\.[a-z]{2,}\b")]
    private static partial Regex EmailAddress();

    [GeneratedRegex(@"(?i)(\b[a-z]:(?:\\\\|\\|/)(?:users|documents and settings)(?:\\\\|\\|/))[^\\/\s""':*?<>|]+")]
    private static partial Regex WindowsUserDir();

    [GeneratedRegex(@"((?:^|[\s""'(=:])/Users/)[^/\s""':]+")]
    private static partial Regex PosixUserDir();

    [GeneratedRegex(@"((?:^|[\s""'(=:])/home/)[^/\s""':]+")]
    private static partial Regex LinuxUserDir();

    [GeneratedRegex(
        @"(?i)\b(balance|equity|free[ _]?margin|margin|cash|buying[ _]?power|net[ _]?liquidation|pnl|p&l|profit|loss|amount|deposit|withdrawal|nav)\b(\s*[""']?\s*[:=]\s*[""']?\s*)(-?[$€£¥]?\s?-?\d[\d,]*(?:\.\d+)?)")]
    private static partial Regex MoneyValueContext();

    [GeneratedRegex(@"[$€£¥]\s?-?\d[\d,]*(?:\.\d+)?")]
    private static partial Regex MoneyLiteral();

    [GeneratedRegex(@"-?\b\d[\d,]*(?:\.\d+)?\s?(USD|EUR|GBP|JPY|CHF|AUD|CAD|NZD|USDT|USDC)\b")]
    private static partial Regex CurrencyAmount();

    [GeneratedRegex(@"\b[A-Fa-f0-9]{32,}\b")]
    private static partial Regex HexToken();

    /// <summary>
    /// Base64(url) run of 40 or more characters with optional '=' padding, bounded on both
    /// sides so that only a whole run matches.
    /// </summary>
    [GeneratedRegex(@"(?<![A-Za-z0-9+/_.-])[A-Za-z0-9+/_-]{40,}={0,2}(?![A-Za-z0-9+/_.-])")]
    private static partial Regex LongTokenRun();

    [GeneratedRegex(@"\b[A-Z]{0,3}\d{6,}\b")]
    private static partial Regex LongDigitRun();

    [GeneratedRegex(@"(:line \d+|:\d+(:\d+)?\)?$|\+0x[0-9a-fA-F]+)")]
    private static partial Regex StackLocationSuffix();

    /// <summary>
    /// Redacts paths, emails, tokens, money values and long identifier runs, strips control
    /// characters, and truncates to <paramref name="maxLength"/>. Pass local account names in
    /// <paramref name="localNames"/> to scrub each exact name on top of the implicit
    /// user-path rules.
    /// </summary>
    public static string Scrub(string? text, int maxLength, IEnumerable<string>? localNames = null)
    {
        // Null, empty or a non-positive bound yields an empty string.
        if (string.IsNullOrEmpty(text) || maxLength <= 0) return string.Empty;

        // Bound the work before running the patterns.
        string result = text.Length > maxLength * 4
            ? text[..(maxLength * 4)]
            : text;
        // Order matters: URL and header material goes first so the generic secret rules
        // below only see what survives, and key=value redaction runs before the money rules
        // so a redacted value is never re-interpreted as a number.
        result = ControlChars().Replace(result, " ");
        // Tokens go first, so a bearer JWT becomes "Bearer REDACTED-TOKEN", which the next rule
        // turns into "Bearer REDACTED" with the scheme word kept.
        result = JwtLikeTokens().Replace(result, "REDACTED-TOKEN");
        result = AuthorizationSchemes().Replace(result, "$1 REDACTED");
        result = UrlUserInfo().Replace(result, "$1REDACTED@");
        result = UrlQueryString().Replace(result, "$1?REDACTED");
        // Key and separator survive, and a closing quote stays in place: password="x" becomes
        // password="REDACTED".
        result = CredentialKeyValue().Replace(result, "$1$2REDACTED");
        result = EmailAddress().Replace(result, "REDACTED-EMAIL");
        result = WindowsUserDir().Replace(result, "${1}REDACTED-USER");
        result = PosixUserDir().Replace(result, "${1}REDACTED-USER");
        result = LinuxUserDir().Replace(result, "${1}REDACTED-USER");
        // Runs before the bare money rules so the keyword stays: "balance: $1,234.50" becomes
        // "balance: REDACTED-MONEY".
        result = MoneyValueContext().Replace(result, "$1$2REDACTED-MONEY");
        result = MoneyLiteral().Replace(result, "REDACTED-MONEY");
        result = CurrencyAmount().Replace(result, "REDACTED-MONEY");
        // Hex runs of 32 or more go before the 40-character token rule, so shorter hex ids are
        // still caught.
        result = HexToken().Replace(result, "REDACTED-TOKEN");
        result = LongTokenRun().Replace(result, "REDACTED-TOKEN");
        // Amounts with a currency sign or code were already labelled as money above. Here
        // "ACC1234567" becomes "NUM-REDACTED".
        result = LongDigitRun().Replace(result, "NUM-REDACTED");
        // Exact local names last: the alphanumeric-boundary guard keeps them from matching
        // inside longer words.
        foreach (var localName in localNames ?? [])
        {
            // Names shorter than three characters after trimming are ignored.
            if (string.IsNullOrWhiteSpace(localName) || localName.Trim().Length < 3) continue;
            // The name is escaped so it matches literally. A match running past the one-second
            // timeout throws RegexMatchTimeoutException.
            result = Regex.Replace(
                result,
                @"(?<![A-Za-z0-9])" + Regex.Escape(localName.Trim()) + @"(?![A-Za-z0-9])",
                "LOCAL-NAME-REDACTED",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                TimeSpan.FromSeconds(1));
        }
        result = result.Trim();

        if (result.Length <= maxLength) return result;
        // With maxLength 2048 and the 12-character marker, 2036 characters are kept, so the result
        // is exactly maxLength long.
        return string.Concat(result.AsSpan(0, maxLength - Truncated.Length), Truncated);
    }

    /// <summary>
    /// Stable 128-bit (32 hex) crash fingerprint, host-independent: kind + scrubbed message +
    /// top stack frames with file locations and line numbers removed, so two hosts crashing on
    /// the same line of the same shared code map to one group.
    /// </summary>
    public static string Fingerprint(string kind, string scrubbedMessage, string scrubbedStack)
    {
        // Only the text before the first colon on the first line counts, so "Timeout: host a" and
        // "Timeout: host b" share a group.
        var messageHead = scrubbedMessage.Split('\n', 2)[0].Split(':', 2)[0].Trim();
        // Takes up to five frames. Lines left empty after stripping locations are dropped before
        // the count.
        var topFrames = (scrubbedStack ?? string.Empty)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => StackLocationSuffix().Replace(line, string.Empty))
            .Where(line => line.Length > 0)
            .Take(5);
        var canonical = kind + "\n" + messageHead + "\n" + string.Join("\n", topFrames);
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(canonical));
        // Keeps 32 of the 64 hex digits, the first 16 bytes of the SHA-256.
        return Convert.ToHexStringLower(hash)[..32];
    }
}
