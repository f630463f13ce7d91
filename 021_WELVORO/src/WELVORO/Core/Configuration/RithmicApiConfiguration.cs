/*
 * Holds the Rithmic venue's connection, credential, order and publishing settings with their
 * defaults, plus helpers that derive effective values from them. The Resolve methods fall back to
 * built-in defaults when a setting is null, empty or blank. ValidateServerUri accepts only
 * absolute ws or wss URIs that have a host and no user info, and admits plain ws only through
 * IsLoopbackHost when insecure loopback is allowed. NormalizeServerUri only rewrites text and does
 * not validate it.
 */
using System.Net;

namespace WELVORO.Core.Configuration;

public sealed class RithmicApiConfiguration
{
    public const string DefaultUri = "wss://rituz00100.rithmic.com:443";
    public const string DefaultSystemName = "Rithmic Test";
    public const string DisabledMessage = "Rithmic venue is disabled (set Rithmic:Enabled=true).";
    public const string CredentialsMissingMessage =
        "Your Rithmic user and password are not saved. Enter them in Brokers & feeds > Rithmic > Settings and press Save.";
    public const string AppNamePrefix = "alvobex:";
    /// <summary>
    /// Already carries AppNamePrefix, so ResolveAppName returns it unchanged.
    /// </summary>
    public const string DefaultAppName = "alvobex:WELVORO";
    /// <summary>
    /// Returned by ResolvePlants when Plants is null or empty.
    /// </summary>
    public static IReadOnlyList<string> DefaultPlants { get; } =
    [
        "Ticker Plant",
        "History Plant",
        "Pnl Plant",
        "Order Plant"
    ];

    public bool Enabled { get; set; }

    public string Uri { get; set; } = DefaultUri;

    public string SystemName { get; set; } = DefaultSystemName;

    public string? User { get; set; }

    public string? Password { get; set; }

    public string? UserFilePath { get; set; }

    public string? PasswordFilePath { get; set; }

    public string? CredentialStorePath { get; set; }

    public string AppName { get; set; } = DefaultAppName;

    public string AppVersion { get; set; } = "1.0.0.0";

    public string TemplateVersion { get; set; } = "1.0";

    public string? CaCertPath { get; set; }

    public List<string>? Plants { get; set; }

    /// <summary>
    /// The default instance matches keys ignoring case; assigning a new dictionary replaces that
    /// comparer.
    /// </summary>
    public Dictionary<string, string> OrderExchangeMap { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public double StaleGraceSeconds { get; set; } = 10;

    public bool ReconnectAfterForcedLogout { get; set; }

    public bool AutoReconnect { get; set; } = true;

    /// <summary>
    /// Null leaves the choice to ResolveRejectOrdersOutsideSession, which derives it from the
    /// system name.
    /// </summary>
    public bool? RejectOrdersOutsideSession { get; set; }

    public bool EnableServerSideProtection { get; set; }

    public string? RecordDirectory { get; set; }

    public int BookDepth { get; set; } = 20;

    public int BookPublishIntervalMs { get; set; } = 100;

    public int TradePublishIntervalMs { get; set; } = 50;

    public int MaxOrdersPerLevel { get; set; } = 50;

    public bool AllowInsecureLoopback { get; set; } = true;

    public void EnsureEnabled()
    {
        if (!Enabled)
            throw new InvalidOperationException(DisabledMessage);
    }

    public string ResolveAppName()
    {
        // A null or whitespace AppName falls back to DefaultAppName; other values are trimmed
        // first, so " X " becomes "alvobex:X".
        var appName = AppName?.Trim();
        if (string.IsNullOrEmpty(appName))
            return DefaultAppName;

        // The prefix check is case-sensitive: "WELVORO" becomes "alvobex:WELVORO", and
        // "ALVOBEX:x" is prefixed again.
        return appName.StartsWith(AppNamePrefix, StringComparison.Ordinal)
            ? appName
            : AppNamePrefix + appName;
    }

    /// <summary>
    /// Blank entries are dropped and the rest are trimmed and de-duplicated ignoring case, keeping
    /// the first spelling, e.g. ["Order Plant", " order plant ", ""] gives ["Order Plant"]; if
    /// every entry is blank, the result is empty rather than DefaultPlants.
    /// </summary>
    public IReadOnlyList<string> ResolvePlants() =>
        Plants is { Count: > 0 }
            ? Plants.Where(static p => !string.IsNullOrWhiteSpace(p)).Select(static p => p.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            : DefaultPlants;

    /// <summary>
    /// An explicit setting wins; otherwise the result is true when the given system name, or
    /// SystemName if none is given, contains "Test" in any case, so the default "Rithmic Test"
    /// yields true.
    /// </summary>
    public bool ResolveRejectOrdersOutsideSession(string? systemName = null) =>
        RejectOrdersOutsideSession ?? (systemName ?? SystemName).Contains("Test", StringComparison.OrdinalIgnoreCase);

    public string ResolveCredentialStorePath(string dataFolder)
    {
        // An explicit path is trimmed and made absolute against the current directory; dataFolder
        // is required only without one and gives dataFolder/config/rithmic-credentials.bin.
        if (!string.IsNullOrWhiteSpace(CredentialStorePath))
            return Path.GetFullPath(CredentialStorePath.Trim());

        ArgumentException.ThrowIfNullOrWhiteSpace(dataFolder);
        return Path.GetFullPath(Path.Combine(dataFolder, "config", "rithmic-credentials.bin"));
    }

    public Uri ValidateServerUri(string value) => ValidateServerUri(value, AllowInsecureLoopback);

    public static Uri ValidateServerUri(string value, bool allowInsecureLoopback)
    {
        Uri? uri = null;
        // Short-circuiting means uri is read only after TryCreate has succeeded.
        var invalid = string.IsNullOrWhiteSpace(value) ||
                      !System.Uri.TryCreate(value.Trim(), UriKind.Absolute, out uri) ||
                      string.IsNullOrWhiteSpace(uri.Host);

        if (!invalid)
            invalid = uri!.Scheme != System.Uri.UriSchemeWs && uri.Scheme != System.Uri.UriSchemeWss;

        if (invalid)
            throw new InvalidOperationException($"Rithmic server uri is invalid: {value}");

        if (!string.IsNullOrEmpty(uri!.UserInfo))
            throw new InvalidOperationException("Rithmic server uri must not contain a query, fragment, or user info.");

        if (uri.Scheme == System.Uri.UriSchemeWs && (!allowInsecureLoopback || !IsLoopbackHost(uri)))
            throw new InvalidOperationException(
                "Rithmic insecure transport is permitted only for a loopback test server.");

        return uri;
    }

    public static string? NormalizeServerUri(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var normalized = value.Trim();

        if (normalized.StartsWith("ws://", StringComparison.OrdinalIgnoreCase))
            return $"wss://{normalized[5..]}";

        // Any casing of the wss scheme is rewritten in lowercase.
        if (normalized.StartsWith("Wss://", StringComparison.OrdinalIgnoreCase))
            return $"wss://{normalized[6..]}";

        if (normalized.Contains(":439checking", StringComparison.Ordinal))
            return normalized;

        return $"wss://{normalized}";
    }

    public static bool IsLoopbackHost(Uri uri)
    {
        if (uri.IsLoopback)
            return true;

        if (string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase))
            return true;

        // Brackets are trimmed so that IPv6 hosts such as [::1] parse as addresses.
        return IPAddress.TryParse(uri.Host.Trim('[', ']'), out var address) && IPAddress.IsLoopback(address);
    }
}
