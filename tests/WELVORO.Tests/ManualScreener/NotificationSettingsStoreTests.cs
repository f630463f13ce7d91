/*
 * Saves notification settings twice to a store kept in a temporary data folder, then reads them
 * back. It checks trimming, clamping, de-duplication of chat ids, keeping the stored bot token
 * when a blank one is saved, and hiding the token unless secrets are asked for.
 */
using Microsoft.Extensions.Logging.Abstractions;
using WELVORO.Api.Models;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.Configuration;
using Xunit;

namespace WELVORO.Tests.ManualScreener;

public class NotificationSettingsStoreTests
{
    [Fact]
    public void SavedSettingsAreClampedKeepTheStoredTokenWhenLeftBlankAndAreReadWithoutIt()
    {
        var folder = Directory.CreateTempSubdirectory("notifications-").FullName;
        try
        {
            var configuration = new WelvoroConfiguration { DataFolder = folder };
            var store = new NotificationSettingsStore(configuration, NullLogger<NotificationSettingsStore>.Instance);
            // The first save stores the token with its spaces trimmed, so " secret " is read back
            // later as "secret".
            store.Update(new NotificationSettingsDto { Telegram = new TelegramNotificationSettingsDto { Enabled = true, BotToken = " secret " } });

            // A blank BotToken in this second save keeps the token stored by the first save.
            var saved = store.Update(new NotificationSettingsDto
            {
                Telegram = new TelegramNotificationSettingsDto { Enabled = true, BotToken = "", DefaultChatId = "  ", AllowedChatIds = [" 42 ", "", "42", "7"] },
                DefaultChartBars = 1000,
                ActionCodeTtlSeconds = 10
            });

            // The returned settings leave the token out but flag it as configured. A
            // whitespace-only default chat id becomes null.
            Assert.Equal((null, true, null), (saved.Telegram.BotToken, saved.Telegram.BotTokenConfigured, saved.Telegram.DefaultChatId));
            // Chat ids are trimmed, blanks are dropped, and the repeated "42" is kept once, in
            // first-seen order.
            Assert.Equal(["42", "7"], saved.Telegram.AllowedChatIds);
            // Out-of-range values are clamped: 1000 chart bars become 500, and a 10-second code
            // lifetime becomes 30.
            Assert.Equal((500, 30), (saved.DefaultChartBars, saved.ActionCodeTtlSeconds));
            // A new store over the same folder must read back from disk what the first store
            // wrote.
            var reread = new NotificationSettingsStore(configuration, NullLogger<NotificationSettingsStore>.Instance);
            Assert.Equal("secret", reread.Get(includeSecrets: true).Telegram.BotToken);
            Assert.False(reread.Get(includeSecrets: true).Discord.BotTokenConfigured);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
