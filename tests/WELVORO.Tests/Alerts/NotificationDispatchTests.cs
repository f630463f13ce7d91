/*
 * Tests the notification dispatcher against the API host. The first test stands up a local HTTP
 * listener as the Telegram endpoint, enables Telegram, enqueues an envelope and inspects the
 * request that arrives. The second calls DispatchAsync directly and checks the per-channel reasons
 * it returns when nothing is sent.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Models;
using WELVORO.Api.Services.Notifications;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.Alerts;

public class NotificationDispatchTests
{
    [Fact]
    public async Task PublishedNotificationIsSentToTheAllowedTelegramChatAtTheConfiguredAddress()
    {
        var port = FreePort();
        using var telegram = new HttpListener();
        telegram.Prefixes.Add($"http://127.0.0.1:{port}/");
        telegram.Start();
        // The Telegram base address is overridden on the command line, so the dispatcher's
        // sendMessage call lands on the listener opened above.
        await using var host = await ApiHost.StartAsync("--Notifications:TelegramApiUrl=http://127.0.0.1:" + port);
        host.App.Services.GetRequiredService<NotificationSettingsStore>().Update(new NotificationSettingsDto
        {
            Telegram = new TelegramNotificationSettingsDto { Enabled = true, BotToken = "T1", DefaultChatId = "42", AllowedChatIds = ["42"] }
        });

        // Enqueueing only queues the envelope; delivery happens in the background, so the test
        // waits up to 20 seconds for the listener to receive it.
        Assert.True(host.App.Services.GetRequiredService<INotificationPublisher>().TryEnqueue(
            new NotificationEnvelope { Title = "Breakout", SourceKind = "strategy", Message = "EURUSD crossed 1.10", Symbol = "EURUSD", Timeframe = "H1" }));

        var context = await telegram.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(20));
        using var body = await JsonDocument.ParseAsync(context.Request.InputStream);
        // Answering with a Telegram-style ok reply and closing the response lets the sender's call
        // complete.
        context.Response.OutputStream.Write("""{"ok":true,"result":{"message_id":7}}"""u8);
        context.Response.Close();
        Assert.Equal("/botT1/sendMessage", context.Request.Url!.AbsolutePath);
        Assert.Equal("42", body.RootElement.GetProperty("chat_id").GetString());
        // The text has three lines: title, message, then symbol and timeframe joined by a middle
        // dot. Line endings are normalized before comparing.
        Assert.Equal("Breakout\nEURUSD crossed 1.10\nEURUSD · H1", body.RootElement.GetProperty("text").GetString()!.ReplaceLineEndings("\n"));
    }

    [Fact]
    public async Task ChannelsThatAreOffUnsetOrNotAllowedAreReportedAndNothingIsSent()
    {
        await using var host = await ApiHost.StartAsync();
        var settings = host.App.Services.GetRequiredService<NotificationSettingsStore>();
        var dispatch = host.App.Services.GetRequiredService<NotificationDispatchHostedService>();
        var envelope = new NotificationEnvelope { Title = "t", SourceKind = "strategy", Message = "m", DestinationIds = ["9"] };

        Assert.Equal(["telegram channel is disabled.", "discord channel is disabled."], await dispatch.DispatchAsync(envelope, CancellationToken.None));

        settings.Update(new NotificationSettingsDto
        {
            Telegram = new TelegramNotificationSettingsDto { Enabled = true, BotToken = "T", AllowedChatIds = ["42"] },
            Discord = new DiscordNotificationSettingsDto { Enabled = true, AllowedChannelIds = ["9"] }
        });
        // Telegram allows only chat 42, so destination 9 is refused; Discord allows 9 but has no
        // bot token.
        Assert.Equal(["telegram destination is not allowed.", "discord bot token is not configured."], await dispatch.DispatchAsync(envelope, CancellationToken.None));
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick a free loopback port, which is read back and released
    /// when the listener is disposed.
    /// </summary>
    private static int FreePort()
    {
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }
}
