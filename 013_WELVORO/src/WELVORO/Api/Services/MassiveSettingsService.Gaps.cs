using WELVORO.Api.Models;
using WELVORO.Core.Configuration;
using WELVORO.Core.Security;

namespace WELVORO.Api.Services;

/// <summary>
/// The Massive provider's settings as the system settings routes read and save them: the connector's
/// configuration, with its REST API key saved (owner-only) in the data folder's massive folder.
/// </summary>
public sealed partial class MassiveSettingsService
{
    public MassiveSettingsService(WelvoroConfiguration? configuration = null)
    {
        _configuration = configuration?.Massive ?? new MassiveApiConfiguration();
        var folder = Path.Combine(configuration?.DataFolder ?? AppContext.BaseDirectory, "massive");
        _apiKeyFilePath = _configuration.ApiKeyFilePath ?? Path.Combine(folder, "api-key");
        _savedRestApiKeyFilePath = Path.Combine(folder, "rest-api-key");
        _legacyFlatFilesBundlePath = Path.Combine(folder, "flat-files-bundle.json");
    }

    public MassiveSettingsResponse GetCurrent() => new()
    {
        HasApiKey = !string.IsNullOrWhiteSpace(_configuration.ApiKey) || File.Exists(_apiKeyFilePath) || File.Exists(_savedRestApiKeyFilePath),
        UsesSavedKeyFile = _configuration.SavedRestApiKeyFilePath is not null,
        LiveTransport = _configuration.LiveTransport,
        UseDelayedWebSocket = _configuration.UseDelayedWebSocket,
        DelayedDataLagMinutes = _configuration.DelayedDataLagMinutes,
        LiveAggregatePollingIntervalSeconds = _configuration.LiveAggregatePollingIntervalSeconds,
        HasWebSocketEntitlement = _configuration.HasWebSocketEntitlement,
        HasFlatFilesEntitlement = _configuration.HasFlatFilesEntitlement,
        EnableFlatFiles = _configuration.EnableFlatFiles,
        PreferFlatFiles = _configuration.PreferFlatFiles,
        RestRequestsPerMinute = _configuration.RestRequestsPerMinute,
        UpdateAvailable = _updateAvailable,
    };

    /// <summary>
    /// Checks the whole request before anything changes, saves or removes the API key, and applies
    /// the rest to the connector; a new key reaches connectors made from now on.
    /// </summary>
    public MassiveSettingsResponse Update(MassiveSettingsUpdateRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.LiveTransport is { } transport && transport is not (MassiveLiveTransportIds.WebSocket or MassiveLiveTransportIds.Rest))
            throw new MassiveSettingsValidationException($"The live transport must be '{MassiveLiveTransportIds.WebSocket}' or '{MassiveLiveTransportIds.Rest}'.");
        if (request.DelayedDataLagMinutes is < 0)
            throw new MassiveSettingsValidationException("The delayed data lag must not be negative.");
        if (request.LiveAggregatePollingIntervalSeconds is < 1)
            throw new MassiveSettingsValidationException("The aggregate polling interval must be at least one second.");
        if (request.RestRequestsPerMinute is < 1)
            throw new MassiveSettingsValidationException("The REST request budget must be at least one request a minute.");
        if (request.ApiKey is { } apiKey)
        {
            if (apiKey.Trim().Length == 0)
                File.Delete(_savedRestApiKeyFilePath);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_savedRestApiKeyFilePath)!);
                OwnerOnlyAtomicFile.WriteAllText(_savedRestApiKeyFilePath, apiKey.Trim());
            }
            _updateAvailable = true;
        }
        ApplyOptions(new SettingsSnapshot(request.LiveTransport, request.UseDelayedWebSocket, request.UseSavedKeyFile,
            request.DelayedDataLagMinutes, request.LiveAggregatePollingIntervalSeconds, request.HasWebSocketEntitlement,
            request.HasFlatFilesEntitlement, request.EnableFlatFiles, request.PreferFlatFiles, request.RestRequestsPerMinute));
        return GetCurrent();
    }

    /// <summary>Settings to apply; a null option keeps the connector's current value.</summary>
    private sealed record SettingsSnapshot(
        string? LiveTransport,
        bool? UseDelayedWebSocket,
        bool UseSavedKeyFile,
        int? DelayedDataLagMinutes,
        int? LiveAggregatePollingIntervalSeconds,
        bool? HasWebSocketEntitlement,
        bool? HasFlatFilesEntitlement,
        bool? EnableFlatFiles,
        bool? PreferFlatFiles,
        int? RestRequestsPerMinute);

    /// <summary>The legacy flat-files bundle is used when the saved key file is asked for and only the bundle exists.</summary>
    private bool ShouldUseLegacyFlatFilesBundle(SettingsSnapshot options)
        => options.UseSavedKeyFile && !File.Exists(_savedRestApiKeyFilePath) && File.Exists(_legacyFlatFilesBundlePath);
}

/// <summary>Refused Massive settings; the route answers 400 with the message.</summary>
public sealed class MassiveSettingsValidationException(string message) : Exception(message);
