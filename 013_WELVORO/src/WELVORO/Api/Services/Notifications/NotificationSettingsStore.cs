/*
 * Writes notification settings to a JSON file by replacing the previous file in a single move, and
 * builds the settings to store from a request by normalizing its fields and clamping its numeric
 * limits. WriteSettings serializes the settings into a uniquely named temp file next to the
 * target, flushes it, restricts access and then moves it over the target. If any step fails, it
 * deletes the temp file and rethrows. Sanitize resolves each bot token from the request against
 * the existing settings and records whether a token is present.
 */
using System.Text;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WalkForwardAudit;

namespace WELVORO.Api.Services.Notifications
{
    public sealed partial class NotificationSettingsStore
    {
        private const string SettingsFileName = "settings.json";
        private readonly string _directoryPath;
        private readonly string _filePath;
        private readonly ILogger<NotificationSettingsStore> _logger;
        private NotificationSettingsDto _settings;

        private void WriteSettings(NotificationSettingsDto settings)
        {
            Directory.CreateDirectory(_directoryPath);
            // The random suffix gives each write its own temp file, so CreateNew below does not
            // collide with a file left over from another write.
            var tempPath = $"{_filePath}.{Guid.NewGuid():N}.tmp";

            try
            {
                var json = WelvoroJsonSerializer.Serialize(
                    settings,
                    WelvoroJsonOptions.Create(writeIndented: true, camelCase: true));

                using (var stream = FileStreams.OpenWrite(tempPath, FileMode.CreateNew, FileOptions.None, 4096))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
                {
                    writer.Write(json);
                    writer.Flush();
                    // The writer is flushed first so its buffered text reaches the stream before
                    // the stream is forced to disk ahead of the move.
                    stream.Flush(flushToDisk: true);
                }

                FileStreams.RestrictAccess(tempPath);
                // Access is restricted on the temp file before it takes the final name, and again
                // on the target after the move.
                File.Move(tempPath, _filePath, overwrite: true);
                FileStreams.RestrictAccess(_filePath);
            }
            catch
            {
                // If the move already succeeded the temp file is gone, so only a failure before it
                // leaves a file to delete; the original exception is rethrown either way.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }

                throw;
            }
        }

        private static NotificationSettingsDto Sanitize(
            NotificationSettingsDto request,
            NotificationSettingsDto existing)
        {
            // A missing Telegram or Discord section becomes a default instance, so the with
            // expressions below always have a source.
            var telegram = request.Telegram ?? new TelegramNotificationSettingsDto();
            var discord = request.Discord ?? new DiscordNotificationSettingsDto();
            // When existing is null, null is passed as the fallback token.
            var telegramToken = ResolveSecret(telegram.BotToken, existing?.Telegram.BotToken);
            var discordToken = ResolveSecret(discord.BotToken, existing?.Discord.BotToken);

            // A zero or negative chart bar count becomes 120 before clamping to 20..500, so 0
            // gives 120, 10 gives 20 and 900 gives 500. The action code lifetime works the same
            // way: 0 gives 86400, 5 gives 30, and anything above 86400 is capped there.
            return new NotificationSettingsDto
            {
                Telegram = telegram with
                {
                    BotToken = telegramToken,
                    BotTokenConfigured = !string.IsNullOrWhiteSpace(telegramToken),
                    DefaultChatId = NormalizeOptional(telegram.DefaultChatId),
                    AllowedChatIds = NormalizeList(telegram.AllowedChatIds),
                    AllowedUserIds = NormalizeList(telegram.AllowedUserIds)
                },
                Discord = discord with
                {
                    BotToken = discordToken,
                    BotTokenConfigured = !string.IsNullOrWhiteSpace(discordToken),
                    DefaultChannelId = NormalizeOptional(discord.DefaultChannelId),
                    AllowedChannelIds = NormalizeList(discord.AllowedChannelIds),
                    AllowedUserIds = NormalizeList(discord.AllowedUserIds)
                },
                Mobile = (request.Mobile ?? new MobileNotificationSettingsDto()) with { },
                AllowReplyActions = request.AllowReplyActions,
                AllowLiveAccountActions = request.AllowLiveAccountActions,
                IncludeChartByDefault = request.IncludeChartByDefault,
                DefaultChartBars = Math.Clamp(request.DefaultChartBars <= 0 ? 120 : request.DefaultChartBars, 20, 500),
                ActionCodeTtlSeconds = Math.Clamp(request.ActionCodeTtlSeconds <= 0 ? 24 * 60 * 60 : request.ActionCodeTtlSeconds, 30, 24 * 60 * 60)
            };
        }
    }
}
