/*
 * Loads the notification settings from a JSON file once, at construction, then serves and replaces
 * them under one lock. Get returns the held settings, or a copy with both bot tokens cleared;
 * Update sanitizes the request against the current settings, writes it, and only then swaps it in.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Core.Configuration;

namespace WELVORO.Api.Services.Notifications
{
    /// <summary>
    /// The notification settings, in one owner-only JSON file under the data folder's notifications
    /// folder. Readers get the settings without the bot tokens unless they ask for them.
    /// </summary>
    public sealed partial class NotificationSettingsStore
    {
        /// <summary>
        /// Serializes Get and Update, so no reader sees settings between an update's write and its
        /// swap.
        /// </summary>
        private readonly object _gate = new();

        public NotificationSettingsStore(WelvoroConfiguration configuration, ILogger<NotificationSettingsStore> logger)
        {
            _directoryPath = configuration.ResolvePath("notifications");
            _filePath = Path.Combine(_directoryPath, SettingsFileName);
            _logger = logger;
            _settings = new NotificationSettingsDto();
            // Without a file, the defaults stay in place until the first Update.
            if (File.Exists(_filePath))
            {
                var stored = WelvoroJsonSerializer.Deserialize<NotificationSettingsDto>(File.ReadAllText(_filePath),
                    WelvoroJsonOptions.Create(writeIndented: true, camelCase: true)) ?? new NotificationSettingsDto();
                // The file's settings serve as both the request and the current values, since
                // nothing else is held yet.
                _settings = Sanitize(stored, stored);
            }
        }

        public NotificationSettingsDto Get(bool includeSecrets)
        {
            lock (_gate)
                return includeSecrets ? _settings : WithoutSecrets(_settings);
        }

        /// <summary>Sanitizes and stores the request; a blank token keeps the stored one.</summary>
        public NotificationSettingsDto Update(NotificationSettingsDto request)
        {
            lock (_gate)
            {
                var next = Sanitize(request, _settings);
                // Writing comes before the swap, so if the write throws, the held settings stay as
                // they were.
                WriteSettings(next);
                _settings = next;
                _logger.LogInformation("Notification settings saved to {Path}", _filePath);
                return WithoutSecrets(next);
            }
        }

        /// <summary>
        /// A with-copy, so the held settings keep their tokens.
        /// </summary>
        private static NotificationSettingsDto WithoutSecrets(NotificationSettingsDto settings) => settings with
        {
            Telegram = settings.Telegram with { BotToken = null },
            Discord = settings.Discord with { BotToken = null }
        };

        /// <summary>
        /// A token of "  " keeps the existing one, while " abc " becomes "abc".
        /// </summary>
        private static string? ResolveSecret(string? requested, string? existing) =>
            string.IsNullOrWhiteSpace(requested) ? existing : requested.Trim();

        private static string? NormalizeOptional(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        /// <summary>Trimmed, without blanks and repeats, in the given order.</summary>
        private static List<string> NormalizeList(List<string>? values) =>
            values?.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()).Distinct(StringComparer.Ordinal).ToList() ?? [];
    }
}
