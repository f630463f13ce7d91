
namespace WELVORO.Core.Configuration;

/// <summary>CQG Web API connection and behavior. Disabled by default.</summary>
public sealed class CqgApiConfiguration
{
    // CQG Web API endpoints.
    public const string DemoUri = "wss://demoapi.cqg.com:443";
    public const string ProductionUri = "wss://api.cqg.com:443";
    /// <summary>
    /// Defaults to the demo endpoint, so production must be selected explicitly.
    /// </summary>
    public const string DefaultUri = DemoUri;

    /// <summary>Default client application identifier sent at logon.</summary>
    public const string DefaultClientAppId = "WebApiTest";

    /// <summary>Default client version identifier sent at logon.</summary>
    public const string DefaultClientVersion = "WELVORO 0.1.0";
    public const string DisabledMessage = "CQG venue is disabled (set Cqg:Enabled=true).";

    /// <summary>Shown when a connect is attempted without any CQG credentials saved.</summary>
    public const string CredentialsMissingMessage =
        "Your CQG user and password are not saved. Enter them in Brokers & feeds > CQG > Settings and press Save.";

    /// <summary>
    /// False by default, so EnsureEnabled throws DisabledMessage until the setting is turned on.
    /// </summary>
    public bool Enabled { get; set; }
    public string Uri { get; set; } = DefaultUri;

    /// <summary>Optional plain-text credentials.</summary>
    public string? User { get; set; }
    public string? Password { get; set; }

    public string? UserFilePath { get; set; }
    public string? PasswordFilePath { get; set; }

    /// <summary>Where connect forms saved their sign-in fields. A configured path is made absolute
    /// as is; null → <c>Secrets/cqg.json</c> under the data folder.</summary>
    public string? CredentialStorePath { get; set; }

    /// <summary>CQG client application identifier.</summary>
    public string ClientAppId { get; set; } = DefaultClientAppId;

    /// <summary>Human-readable client version.</summary>
    public string ClientVersion { get; set; } = DefaultClientVersion;
    public string? PrivateLabel { get; set; }

    public bool DropConcurrentSession { get; set; }

    public uint? MaxCollapsingLevel { get; set; }

    /// <summary>Ping cadence in seconds.</summary>
    public double PingIntervalSeconds { get; set; } = 15d;
    public double StaleGraceSeconds { get; set; } = 10d;

    /// <summary>Reopen immediately after a remote logoff ordered by a concurrent session.</summary>
    public bool ReconnectAfterForcedLogoff { get; set; } = true;
    public bool AutoReconnect { get; set; } = true;

    /// <summary>Local order safeguard. Null uses demo-only blocking because CQG's session-status
    /// requirement differs by service deployment.</summary>
    public bool? RejectOrdersOutsideSession { get; set; }
    public bool EnableServerSideProtection { get; set; }

    /// <summary>Off by default: CQG market data is licensed/proprietary.</summary>
    public string? RecordDirectory { get; set; }
    public int BookDepth { get; set; } = 20;
    public int BookPublishIntervalMs { get; set; } = 100;
    public int TradePublishIntervalMs { get; set; } = 50;
    public int MaxOrdersPerLevel { get; set; } = 50;

    /// <summary>Allows insecure <c>ws://</c> to local-only test servers.</summary>
    public bool AllowInsecureLoopback { get; set; } = true;

    /// <summary>WELVORO symbol → CQG contract symbol (e.g. GCJ6→GC, NQU6→NQ).</summary>
    public Dictionary<string, string> SymbolMap { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public void EnsureEnabled()
    {
        if (!Enabled) throw new InvalidOperationException(DisabledMessage);
    }

    /// <summary>
    /// An explicit setting always wins. When it is null, orders are blocked outside the session
    /// only against demo or loopback servers. A non-null uri argument replaces the configured Uri.
    /// </summary>
    public bool ResolveRejectOrdersOutsideSession(string? uri = null)
    {
        return RejectOrdersOutsideSession ?? IsDemoServer(uri ?? Uri);
    }

    /// <summary>
    /// Blank or unparseable URIs count as production. Hosts containing "demo" in any case, and
    /// loopback hosts, count as demo: DemoUri gives true, ProductionUri gives false.
    /// </summary>
    public static bool IsDemoServer(string uri)
    {
        if (string.IsNullOrWhiteSpace(uri)) return false;
        return System.Uri.TryCreate(uri.Trim(), UriKind.Absolute, out var parsed) &&
               (parsed.Host.Contains("demo", StringComparison.OrdinalIgnoreCase) ||
                RithmicApiConfiguration.IsLoopbackHost(parsed));
    }

    /// <summary>
    /// A configured path takes precedence and dataFolder is then not checked. A relative path
    /// resolves against the process's current directory.
    /// </summary>
    public string ResolveCredentialStorePath(string dataFolder)
    {
        if (!string.IsNullOrWhiteSpace(CredentialStorePath))
            return Path.GetFullPath(CredentialStorePath.Trim());

        ArgumentException.ThrowIfNullOrWhiteSpace(dataFolder);
        return Path.GetFullPath(Path.Combine(dataFolder, "Secrets", "cqg.json"));
    }

    /// <summary>
    /// Validates a configured CQG endpoint before the managed client opens a WebSocket to
    /// the service: <c>wss://</c>, or <c>ws://</c> to a loopback host when that is allowed,
    /// and no user info in the URL.
    /// </summary>
    public Uri ValidateServerUri(string value) =>
        ValidateServerUri(value, AllowInsecureLoopback);

    public static Uri ValidateServerUri(string value, bool allowInsecureLoopback)
    {
        // The value is trimmed before parsing, so the returned Uri carries no surrounding
        // whitespace. The error message still quotes the untrimmed input.
        if (string.IsNullOrWhiteSpace(value) ||
            !System.Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) ||
            string.IsNullOrWhiteSpace(uri.Host))
        {
            throw new InvalidOperationException($"{value} is not a valid absolute CQG TLS URL.");
        }
        string scheme = uri.Scheme;
        // ws is accepted only for loopback hosts and wss for any host. Every other scheme fails
        // with the same message as an unparseable URL.
        bool schemeAccepted = scheme == "ws"
            ? RithmicApiConfiguration.IsLoopbackHost(uri)
            : scheme == "wss";
        if (!schemeAccepted)
            throw new InvalidOperationException($"{value} is not a valid absolute CQG TLS URL.");
        if (!string.IsNullOrEmpty(uri.UserInfo))
            throw new InvalidOperationException("CQG server URL must not contain user info.");
        // This runs after the user-info check, so a ws URL with credentials reports the user-info
        // error even when insecure loopback is disabled.
        if (uri.Scheme == "ws" && !allowInsecureLoopback)
            throw new InvalidOperationException("Insecure ws:// to a loopback CQG server is not allowed.");
        return uri;
    }

    public static string NormalizeServerUri(string value) =>
        RithmicApiConfiguration.NormalizeServerUri(value);
}

/// <summary>Credential fields from a manual connect form (CQG saves these locally). The CQG
/// web API authenticates with a user and password.</summary>
public sealed record CqgStoredCredentials
{
    public string? Uri { get; init; }
    public string? User { get; init; }
    public string? Password { get; init; }
    public string? ClientAppId { get; init; }
    public string? PrivateLabel { get; init; }
    public DateTime? UpdatedAtUtc { get; init; }

    /// <summary>
    /// Replaces the record's generated ToString, which would list every property including
    /// Password.
    /// </summary>
    public override string ToString() => $"CqgStoredCredentials {{ User = {User}, Uri = {Uri} }}";
}
