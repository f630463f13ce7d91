using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services.Notifications;

/// <summary>The sent-alert retention settings, in one JSON file under the data folder's sent-alerts folder.</summary>
public sealed partial class AlertHistorySettingsStore
{
    /// <summary>The settings file.</summary>
    private readonly string bbne;
    /// <summary>The settings in force.</summary>
    private SentAlertSettingsDto bbng;
    /// <summary>Listeners told of each saved change.</summary>
    private event Action<SentAlertSettingsDto>? bbnh;

    public AlertHistorySettingsStore(string dataFolder, ILogger<AlertHistorySettingsStore>? logger)
    {
        var folder = Path.Combine(dataFolder, "sent-alerts");
        Directory.CreateDirectory(folder);
        bbne = Path.Combine(folder, "settings.json");
        bbng = new SentAlertSettingsDto();
        if (!File.Exists(bbne)) return;
        try
        {
            bbng = Normalize(WelvoroJsonSerializer.Deserialize<SentAlertSettingsDto>(File.ReadAllText(bbne)) ?? new SentAlertSettingsDto());
        }
        catch (System.Text.Json.JsonException error)
        {
            // An unreadable file leaves the defaults in force until the next save replaces it.
            logger?.LogWarning(error, "Sent alert settings {Path} could not be read; defaults apply", bbne);
        }
    }

    public SentAlertSettingsDto Current => bbng;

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
