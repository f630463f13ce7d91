using WELVORO.Api.Services;
using WELVORO.Core.Configuration;
using Xunit;

namespace WELVORO.Tests.Data6;

/// <summary>The saved Alpaca feed: a selectable feed is kept with its source, a feed with no stream is refused as a validation failure.</summary>
public sealed class AlpacaMarketDataFeedSettingsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("alpaca-feed-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void A_saved_feed_is_read_back_and_a_blocked_feed_is_refused()
    {
        var settings = new AlpacaMarketDataFeedSettings(new WelvoroConfiguration { DataFolder = _folder }, null!);
        Assert.Equal(("iex", "configuration"), (settings.Get().Feed, settings.Get().Source));

        var saved = settings.Save(" SIP ", "operator");
        Assert.Equal(("sip", "operator"), (saved.Feed, saved.Source));
        Assert.Throws<AlpacaMarketDataFeedValidationException>(() => settings.Save("otc", null));
        Assert.Equal("sip", settings.Get().Feed);
    }
}
