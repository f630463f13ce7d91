using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Core.Configuration;
using WELVORO.Core.Security;

namespace WELVORO.Api.Services;

/// <summary>
/// Persists the relay configuration panel's runtime overrides (connection enabled,
/// WebSocketUrl, AccessTokenFilePath) to a JSON file.
///
/// ApplySavedSettings reads this file and applies any non-null fields over
/// WelvoroConfiguration.LiveBrokerRelay. Save reports whether the saved values differ from
/// the ones in effect at process start, so the UI can show "restart required."
/// </summary>
public sealed partial class RelaySettingsStore
{
    public const string FileName = "relay-settings.json";
    private readonly WelvoroConfiguration _config;
    private readonly Microsoft.Extensions.Logging.ILogger<RelaySettingsStore> _logger;
    private readonly string _filePath;
    /// <summary>
    /// These three fields capture the relay values in effect when the store is built.
    /// RestartRequired is always measured against them, not against earlier saves.
    /// </summary>
    private readonly bool _initialEnabled;
    private readonly string _initialUrl;
    private readonly string? _initialTokenPath;
    private bool _savedEnabled;
    private string? _savedWebSocketUrl;
    private string? _savedAccessTokenFilePath;

    /// <summary>
    /// Reads the persisted overrides from disk (if present) and applies them to <paramref name="config"/>.
    /// Returns true when the override file was read and applied.
    /// </summary>
    public static bool ApplySavedSettings(WelvoroConfiguration config, string? customerDataRootOverride = null, Microsoft.Extensions.Logging.ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(config);
        var path = ResolveSettingsPath(config, customerDataRootOverride);
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            var json = File.ReadAllText(path);
            var saved = JsonSerializer.Deserialize(json, WelvoroJsonSerializerContext.Default.RelaySettingsOverride);
            if (saved is null)
            {
                return false;
            }

            // A blank or whitespace URL in the file leaves the bootstrap URL in place.
            if (!string.IsNullOrWhiteSpace(saved.WebSocketUrl))
            {
                config.LiveBrokerRelay.WebSocketUrl = saved.WebSocketUrl.Trim();
            }

            // Null means the field is absent, so the bootstrap path is kept. An empty or
            // whitespace value clears the path. Save writes a cleared path as an empty string so
            // that it reads back as cleared.
            if (saved.AccessTokenFilePath is not null)
            {
                config.LiveBrokerRelay.AccessTokenFilePath =
                    string.IsNullOrWhiteSpace(saved.AccessTokenFilePath)
                        ? null
                        : saved.AccessTokenFilePath.Trim();
            }

            if (saved.Enabled.HasValue)
            {
                config.LiveBrokerRelay.Enabled = saved.Enabled.Value;
            }

            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            logger?.LogWarning(ex, "Could not read relay settings overrides from {Path}; using bootstrap values.", path);
            return false;
        }
    }

    public RelaySettingsStore(WelvoroConfiguration config, Microsoft.Extensions.Logging.ILogger<RelaySettingsStore> logger, string? customerDataRootOverride = null)
    {
        _config = config;
        _logger = logger;
        _filePath = ResolveSettingsPath(config, customerDataRootOverride);
        _initialEnabled = config.LiveBrokerRelay.Enabled;
        _initialUrl = config.LiveBrokerRelay.WebSocketUrl;
        _initialTokenPath = config.LiveBrokerRelay.AccessTokenFilePath;
        _savedAccessTokenFilePath = _initialTokenPath;
    }

    public RelayMonitorSettingsResponse Save(UpdateRelaySettingsRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // _gate serializes saves, so the file and the _saved fields are always written by one
        // caller at a time.
        lock (_gate)
        {
            // A blank URL falls back to the last URL saved in this process, then to the configured
            // URL.
            var url = string.IsNullOrWhiteSpace(request.WebSocketUrl)
                ? (_savedWebSocketUrl ?? _config.LiveBrokerRelay.WebSocketUrl)
                : request.WebSocketUrl!.Trim();
            // A null path keeps the last path saved in this process, which is the configured path
            // before any save. A blank path clears it.
            var tokenPath = request.AccessTokenFilePath is null
                ? _savedAccessTokenFilePath
                : string.IsNullOrWhiteSpace(request.AccessTokenFilePath)
                    ? null
                    : request.AccessTokenFilePath.Trim();

            // Merge request fields over current config so unspecified fields (e.g. SharedSecret)
            // are preserved rather than cleared.
            var sealedConfig = new LiveBrokerRelayConfiguration
            {
                Enabled = request.Enabled,
                WebSocketUrl = url,
                AccessTokenFilePath = tokenPath,
                SharedSecret = _config.LiveBrokerRelay.SharedSecret,
                CertificateThumbprint = _config.LiveBrokerRelay.CertificateThumbprint,
                CaCertificatePath = _config.LiveBrokerRelay.CaCertificatePath,
                RequestTimeoutSeconds = _config.LiveBrokerRelay.RequestTimeoutSeconds,
            };

            // Fail closed: never persist or apply a relay configuration the client would reject.
            if (request.Enabled)
            {
                // Validation runs before the file write. An enabled relay gets full validation; a
                // disabled one only gets a shape check, and only when a new URL was sent.
                LiveBrokerRelayClientSecurity.ValidateWebSocketConfiguration(sealedConfig);
            }
            else if (!string.IsNullOrWhiteSpace(request.WebSocketUrl))
            {
                LiveBrokerRelayClientSecurity.ValidateWebSocketConfigurationShape(sealedConfig);
            }

            var payload = JsonSerializer.Serialize(
                new RelaySettingsOverride
                {
                    Enabled = request.Enabled,
                    WebSocketUrl = url,
                    AccessTokenFilePath = tokenPath ?? string.Empty,
                    UpdatedAtUtc = DateTime.UtcNow,
                },
                WelvoroJsonSerializerContext.Default.RelaySettingsOverride);
            OwnerOnlyAtomicFile.WriteAllText(SettingsPath, payload);

            var restartRequired = request.Enabled != _initialEnabled ||
                                  (request.Enabled &&
                                   (!string.Equals(_initialUrl, url, StringComparison.OrdinalIgnoreCase) ||
                                    !string.Equals(_initialTokenPath, tokenPath, StringComparison.Ordinal)));
            // These fields are updated only after the write has completed, so later blank fields
            // fall back to persisted values.
            _savedEnabled = request.Enabled;
            _savedWebSocketUrl = url;
            _savedAccessTokenFilePath = tokenPath;
            return new RelayMonitorSettingsResponse
            {
                Enabled = request.Enabled,
                WebSocketUrl = url,
                AccessTokenFilePath = tokenPath,
                RestartRequired = restartRequired,
                Message = restartRequired
                    ? "Relay settings saved. Restart the API host to apply (relay client opens once at startup)."
                    : request.Enabled
                        ? "Relay settings saved. The running relay client already uses these settings."
                        : "Relay disabled. The relay client was not started for this process.",
            };
        }
    }
}
