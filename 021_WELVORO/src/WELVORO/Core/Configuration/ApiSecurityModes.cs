namespace WELVORO.Core.Configuration;

/// <summary>
/// Local API security mode names.
/// </summary>
public static class ApiSecurityModes
{
    /// <summary>
    /// Each mode name is compared as text, so the string value and not the identifier decides
    /// matching. The two are spelled the same.
    /// </summary>
    public const string LoopbackOnly = "LoopbackOnly";
    public const string TlsBearer = "TlsBearer";
}
