/*
 * Copies a settings snapshot onto the injected Massive configuration object, changing it in place.
 * Nullable settings overwrite a value only when present, so an omitted setting keeps its current
 * value. The legacy bundle path and the saved key path are recomputed on every call.
 */
namespace WELVORO.Api.Services;

using WELVORO.Core.Configuration;

/// <summary>
/// Applies settings to the currently configured Massive connector.
/// </summary>
public sealed partial class MassiveSettingsService
{
    private readonly MassiveApiConfiguration _configuration;
    private readonly string _apiKeyFilePath;
    private readonly string _savedRestApiKeyFilePath;
    private readonly string _legacyFlatFilesBundlePath;
    private bool _updateAvailable;

    private void ApplyOptions(SettingsSnapshot options)
    {
        if (options.LiveTransport is not null)
            _configuration.LiveTransport = options.LiveTransport;
        if (options.UseDelayedWebSocket.HasValue)
            _configuration.UseDelayedWebSocket = options.UseDelayedWebSocket.Value;
        // This must run before the saved key path below, because that path can fall back to the
        // value set here.
        _configuration.LegacyFlatFilesBundlePath = ShouldUseLegacyFlatFilesBundle(options)
            ? _legacyFlatFilesBundlePath
            : null;
        // With the saved key option on, an existing saved key file wins. If that file is absent,
        // the legacy bundle path is used, and that path is null when the legacy bundle was not
        // selected. With the option off, the path is cleared.
        _configuration.SavedRestApiKeyFilePath = options.UseSavedKeyFile
            ? File.Exists(_savedRestApiKeyFilePath) ? _savedRestApiKeyFilePath : _configuration.LegacyFlatFilesBundlePath
            : null;
        if (options.DelayedDataLagMinutes.HasValue)
            _configuration.DelayedDataLagMinutes = options.DelayedDataLagMinutes.Value;
        if (options.LiveAggregatePollingIntervalSeconds.HasValue)
            _configuration.LiveAggregatePollingIntervalSeconds = options.LiveAggregatePollingIntervalSeconds.Value;
        if (options.HasWebSocketEntitlement.HasValue)
            _configuration.HasWebSocketEntitlement = options.HasWebSocketEntitlement.Value;
        if (options.HasFlatFilesEntitlement.HasValue)
            _configuration.HasFlatFilesEntitlement = options.HasFlatFilesEntitlement.Value;
        if (options.EnableFlatFiles.HasValue)
            _configuration.EnableFlatFiles = options.EnableFlatFiles.Value;
        if (options.PreferFlatFiles.HasValue)
            _configuration.PreferFlatFiles = options.PreferFlatFiles.Value;
        if (options.RestRequestsPerMinute.HasValue)
            _configuration.RestRequestsPerMinute = options.RestRequestsPerMinute.Value;
    }
}
