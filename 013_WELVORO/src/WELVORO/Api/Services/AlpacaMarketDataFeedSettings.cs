/*
 * Reads and saves the selected Alpaca stock feed in the data folder, and on demand tests each
 * storable feed against Alpaca's latest-bar route using the configured keys. Get combines the
 * saved selection with the configured default. GetWithAccessAsync adds the per-feed access
 * results, cached in a concurrent dictionary for the lifetime of this instance. Save writes a new
 * selection and returns the refreshed view.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using WELVORO.Alpaca;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;

namespace WELVORO.Api.Services;

/// <summary>
/// The operator's Alpaca stock-data feed: the saved selection (<see cref="AlpacaStockFeeds.WriteSelection"/>)
/// over the configured default, and on request each feed's access, probed with the configured keys
/// against Alpaca's latest-bar route and kept until a fresh probe is asked for.
/// </summary>
public sealed class AlpacaMarketDataFeedSettings(WelvoroConfiguration configuration, IHttpClientFactory httpClientFactory)
{
    /// <summary>
    /// One fixed symbol is used for every probe. Only the response status is used; the body is
    /// never read.
    /// </summary>
    private const string ProbeSymbol = "SPY";
    /// <summary>
    /// Holds the last probe result for each feed. Two concurrent calls may both probe a feed, and
    /// whichever writes last is kept.
    /// </summary>
    private readonly ConcurrentDictionary<string, AlpacaFeedAccess> _access = new(StringComparer.Ordinal);

    public AlpacaMarketDataFeedResponse Get()
    {
        // Requires DataFolder to be set. Source falls back to configuration when no selection has
        // been saved.
        var selection = AlpacaStockFeeds.ReadSelection(configuration.DataFolder!);
        var feed = AlpacaStockFeeds.ResolveSelectedFeed(configuration.DataFolder!, configuration.Alpaca?.DefaultMarketDataFeed);
        // Access is always null from Get; only GetWithAccessAsync fills it.
        return new AlpacaMarketDataFeedResponse(feed, selection?.Source ?? "configuration", selection?.UpdatedAtUtc, AlpacaStockFeeds.All, null);
    }

    /// <summary>The settings with each feed's access; a cached probe result is reused only when <paramref name="allowStale"/>.</summary>
    public async Task<AlpacaMarketDataFeedResponse> GetWithAccessAsync(bool allowStale, CancellationToken ct)
    {
        var access = new List<AlpacaFeedAccess>();
        foreach (var feed in AlpacaStockFeeds.StoreFeeds)
        {
            // When allowStale is false, every feed is probed again and its cached result replaced.
            // When it is true, only feeds never probed before are sent. Probes run one after
            // another, so three feeds cost three requests in sequence.
            if (!allowStale || !_access.TryGetValue(feed, out var known))
                _access[feed] = known = await ProbeAsync(feed, ct).ConfigureAwait(false);
            access.Add(known);
        }

        // A record copy attaches the probe list to Get's current selection.
        return Get() with { Access = access };
    }

    public AlpacaMarketDataFeedResponse Save(string? feed, string? source)
    {
        try
        {
            // A blank source is recorded as manual, and any other source is trimmed. The feed is
            // passed on even when it is null.
            AlpacaStockFeeds.WriteSelection(configuration.DataFolder!, feed!, string.IsNullOrWhiteSpace(source) ? "manual" : source.Trim(), DateTime.UtcNow);
        }
        catch (ArgumentException ex)
        {
            // Argument errors from WriteSelection are rethrown as this service's validation
            // exception with the same message.
            throw new AlpacaMarketDataFeedValidationException(ex.Message);
        }

        return Get();
    }

    private async Task<AlpacaFeedAccess> ProbeAsync(string feed, CancellationToken ct)
    {
        var alpaca = configuration.Alpaca;
        // Without valid configured keys no request is sent, and the feed is reported as
        // unconfigured.
        if (alpaca is null || !alpaca.IsValid)
            return new AlpacaFeedAccess(feed, "unconfigured", "No Alpaca API key is configured.", null);
        // The query asks for the latest bar of the probe symbol on the feed name that HistoryFeed
        // maps this feed to.
        using var request = new HttpRequestMessage(HttpMethod.Get,
            $"{alpaca.ResolveMarketDataBaseUrl()}/v2/stocks/bars/latest?symbols={ProbeSymbol}&feed={AlpacaStockFeeds.HistoryFeed(feed)}");
        // The trimmed keys are added without header value validation.
        request.Headers.TryAddWithoutValidation("APCA-API-KEY-ID", alpaca.ApiKey.Trim());
        request.Headers.TryAddWithoutValidation("APCA-API-SECRET-KEY", alpaca.ApiSecret.Trim());
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        try
        {
            // Any HTTP answer counts as a result. A 2xx status becomes available; any other
            // status, such as 403, becomes denied along with the reason phrase and the numeric
            // code.
            using var response = await httpClientFactory.CreateClient().SendAsync(request, ct).ConfigureAwait(false);
            var status = response.IsSuccessStatusCode ? "available" : "denied";
            return new AlpacaFeedAccess(feed, status, response.ReasonPhrase ?? string.Empty, (int)response.StatusCode);
        }
        catch (HttpRequestException ex)
        {
            return new AlpacaFeedAccess(feed, "unreachable", ex.Message, null);
        }
    }
}

public sealed record AlpacaMarketDataFeedResponse(
    string Feed,
    string Source,
    DateTime? UpdatedAtUtc,
    IReadOnlyList<string> Feeds,
    IReadOnlyList<AlpacaFeedAccess>? Access);

public sealed record AlpacaMarketDataFeedUpdateRequest(string? Feed, string? Source);

public sealed class AlpacaMarketDataFeedValidationException(string message) : Exception(message);
