using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services.Notifications;

/// <summary>The sent-alert retention settings, in one JSON file under the data folder's sent-alerts folder.</summary>
public sealed partial class AlertHistorySettingsStore
{
    /// <summary>The settings file.</summary>
    private readonly string settingsPath;
    /// <summary>The settings in force.</summary>
    private SentAlertSettingsDto currentSettings;
    /// <summary>Listeners told of each saved change.</summary>
    private event Action<SentAlertSettingsDto>? settingsChanged;

    public AlertHistorySettingsStore(string dataFolder, ILogger<AlertHistorySettingsStore>? logger)
    {
        var folder = Path.Combine(dataFolder, "sent-alerts");
        Directory.CreateDirectory(folder);
        settingsPath = Path.Combine(folder, "settings.json");
        currentSettings = new SentAlertSettingsDto();
        if (!File.Exists(settingsPath)) return;
        try
        {
            currentSettings = Normalize(WelvoroJsonSerializer.Deserialize<SentAlertSettingsDto>(File.ReadAllText(settingsPath)) ?? new SentAlertSettingsDto());
        }
        catch (System.Text.Json.JsonException error)
        {
            // An unreadable file leaves the defaults in force until the next save replaces it.
            logger?.LogWarning(error, "Sent alert settings {Path} could not be read; defaults apply", settingsPath);
        }
    }

    public SentAlertSettingsDto Current => currentSettings;

    /// <summary>At least a day of history; chart captures are kept no longer than the history they belong to.</summary>
    private static SentAlertSettingsDto Normalize(SentAlertSettingsDto settings)
    {
        var retentionDays = Math.Max(1, settings.RetentionDays);
        return new SentAlertSettingsDto
        {
            RetentionDays = retentionDays,
            ChartRetentionDays = Math.Clamp(settings.ChartRetentionDays, 1, retentionDays)
        };
    }
}
