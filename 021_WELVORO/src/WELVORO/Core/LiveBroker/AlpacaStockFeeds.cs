using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using WELVORO.Core;

namespace WELVORO.Core.LiveBroker;

/// <summary>
/// Feed names, store folders, stream paths and the saved operator choice for Alpaca stock data.
/// Every feed argument is run through Normalize, so unknown names throw ArgumentException before
/// any other check.
/// </summary>
public static class AlpacaStockFeeds
{
    public const string Iex = "iex";
    public const string Sip = "sip";
    public const string DelayedSip = "delayed_sip";
    public const string Otc = "otc";
    public const string Boats = "boats";
    public const string Overnight = "overnight";
    public const string LegacyMarketFolder = "alpaca";
    public const string MarketFolderPrefix = "alpaca-";
    public const string RawMarketDataTimeZoneId = "America/New_York";

    public const string OvernightNoHistoryReason = "Alpaca keeps no history for the Overnight feed (its bars and trades endpoints answer 400 \"invalid feed: overnight\"), so downloads, backtests and chart history cannot use it. Choose BOATS for overnight trades with history.";

    public const string OtcNoStreamReason = "Alpaca has no OTC stream (the stream address for OTC answers 404), so charts, alerts and live sessions cannot use it.";

    /// <summary>
    /// Every Alpaca stock feed.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        Iex,
        Sip,
        DelayedSip,
        Otc,
        Boats,
        Overnight,
    };

    /// <summary>
    /// Feeds that have a store folder of their own.
    /// </summary>
    public static readonly IReadOnlyList<string> StoreFeeds = new[]
    {
        Iex,
        Sip,
        Otc,
        Boats,
    };

    public static string Normalize(string feed)
    {
        var name = feed?.Trim().ToLowerInvariant();
        // Whitespace-only input trims to empty and is rejected. The message quotes the raw input,
        // and a null input is shown as "null".
        if (!string.IsNullOrEmpty(name) && All.Contains(name)) return name;
        throw new ArgumentException(
            $"Unsupported Alpaca market-data feed '{feed ?? "null"}' (supported: {string.Join(", ", All)}).",
            nameof(feed));
    }

    /// <summary>
    /// Canonical name of the store that holds <paramref name="feed"/>'s
    /// history: delayed SIP shares the SIP store, and Overnight has none
    /// (null).
    /// </summary>
    public static string StoreFeedOrNull(string feed)
    {
        var name = Normalize(feed);
        // Delayed SIP reads the SIP store. HistoryDelay supplies its 15-minute lag.
        if (name == DelayedSip) return Sip;
        return name == Overnight ? null : name;
    }

    /// <summary>
    /// Only Overnight maps to no store, so the Overnight reason is the only message this can throw.
    /// </summary>
    public static string RequireStoreFeed(string feed)
        => StoreFeedOrNull(feed)
           ?? throw new NotSupportedException(OvernightNoHistoryReason);

    /// <summary>
    /// The feed whose bar history is loaded for a feed.
    /// </summary>
    public static string HistoryFeed(string feed)
        => RequireStoreFeed(feed);

    /// <summary>
    /// How far a feed's history trails real time: 15 minutes for delayed SIP,
    /// none otherwise.
    /// </summary>
    public static TimeSpan HistoryDelay(string feed) => Normalize(feed) == DelayedSip
        ? TimeSpan.FromMinutes(15)
        : TimeSpan.Zero;

    /// <summary>
    /// Store folder for a given feed.
    /// </summary>
    public static string MarketFolder(string feed)
        => MarketFolderPrefix + RequireStoreFeed(feed);

    /// <summary>
    /// Recognizes the store folder for a feed and returns the feed it holds in
    /// <paramref name="storeFeed"/>. False when the folder is not an Alpaca
    /// one, or names a feed that has no store.
    /// </summary>
    public static bool TryParseMarketFolder(string folder, out string storeFeed)
    {
        storeFeed = string.Empty;
        // The prefix match ignores case and the rest is lower-cased, so "Alpaca-SIP" yields "sip".
        // The bare "alpaca" folder and folders for delayed_sip or overnight return false.
        if (folder is null || !folder.StartsWith(MarketFolderPrefix, StringComparison.OrdinalIgnoreCase)) return false;
        var name = folder.Substring(MarketFolderPrefix.Length).ToLowerInvariant();
        if (!StoreFeeds.Contains(name)) return false;
        storeFeed = name;
        return true;
    }

    /// <summary>
    /// The data basis recorded for a downloaded store: the store feed the bars
    /// came from, upper-cased.
    /// </summary>
    public static string RawBarDataBasis(string feed) => "RAW-BARS|" + RequireStoreFeed(feed).ToUpperInvariant();

    /// <summary>
    /// Alpaca WebSocket path for the feed; null for OTC, which has no stream.
    /// </summary>
    public static string StreamPath(string feed) => Normalize(feed) switch
    {
        Otc => null,
        Boats or Overnight => "/v2/" + Normalize(feed),
        var name => "/v2/" + name,
    };

    /// <summary>
    /// Unknown feeds throw from Normalize rather than getting a null label.
    /// </summary>
    public static string Label(string feed) => Normalize(feed) switch
    {
        Sip => "Alpaca real-time SIP",
        Iex => "Alpaca IEX",
        DelayedSip => "Alpaca delayed SIP",
        Otc => "Alpaca OTC",
        Boats => "Alpaca BOATS",
        Overnight => "Alpaca overnight",
        _ => null,
    };

    /// <summary>
    /// Why <paramref name="feed"/> cannot be the selected feed, or null when
    /// it can.
    /// </summary>
    public static string SelectionBlockedReason(string feed)
        => Normalize(feed) switch
        {
            Otc => OtcNoStreamReason,
            Overnight => OvernightNoHistoryReason,
            _ => null
        };

    /// <summary>
    /// Location of the operator's feed selection inside the data folder.
    /// </summary>
    public static string SelectionPath(string dataFolder)
        => Path.Combine(Path.GetFullPath(dataFolder), AlpacaMarketData.SelectionDirectory, SelectionFileName);

    public const string SelectionFileName = "alpaca-market-data-feed.json";

    /// <summary>
    /// The JSON property names are the on-disk format, so renaming them makes existing files
    /// unreadable.
    /// </summary>
    public sealed record Selection(
        [property: JsonPropertyName("feed")] string Feed,
        [property: JsonPropertyName("source")] string Source,
        [property: JsonPropertyName("updatedAtUtc")] DateTime UpdatedAtUtc);

    /// <summary>
    /// Reads the operator's feed selection with its feed name canonicalized;
    /// null when absent, unreadable, naming an unsupported feed, or naming a
    /// feed that cannot be selected.
    /// </summary>
    public static Selection ReadSelection(string dataFolder)
    {
        // A blank folder yields null without any file lookup.
        if (string.IsNullOrWhiteSpace(dataFolder))
            return null;
        var path = SelectionPath(dataFolder);
        try
        {
            if (!File.Exists(path)) return null;
            var parsed = JsonSerializer.Deserialize<Selection>(File.ReadAllBytes(path));
            // A saved OTC or Overnight choice is treated as no choice, so ResolveSelectedFeed
            // falls back to the default.
            return parsed is not null && TryNormalize(parsed.Feed, out var name) && SelectionBlockedReason(name) is null
                ? parsed with { Feed = name }
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        // Only IO, access and JSON errors are swallowed; any other exception propagates.
        return null;
    }

    /// <summary>
    /// Canonical name for a case-only-different spelling of a known feed, false for anything
    /// <see cref="Normalize"/> would reject.
    /// </summary>
    public static bool TryNormalize(string feed, out string normalized)
    {
        // Null becomes empty, which no feed matches. On failure, normalized still holds the
        // trimmed, lower-cased input.
        normalized = feed?.Trim().ToLowerInvariant() ?? string.Empty;
        return All.Contains(normalized);
    }

    /// <summary>
    /// The selected feed: the saved selection, else the configured default
    /// when it names an Alpaca feed, else SIP.
    /// </summary>
    public static string ResolveSelectedFeed(string dataFolder, string configuredDefault = null)
    {
        var selection = ReadSelection(dataFolder);
        if (selection is not null)
        {
            return selection.Feed;
        }

        // The configured default is checked only for being a known feed, not for being selectable.
        // A default of "overnight" comes back as is, and ResolveStoreFeed then throws.
        return TryNormalize(configuredDefault, out var name) ? name : Sip;
    }

    /// <summary>
    /// The store feed for an explicit feed, or for the selected one when none
    /// is given; refused when it has no history.
    /// </summary>
    public static string ResolveStoreFeed(string dataFolder, string explicitFeed, string configuredDefault = null)
        => RequireStoreFeed(string.IsNullOrWhiteSpace(explicitFeed)
            ? ResolveSelectedFeed(dataFolder, configuredDefault)
            : explicitFeed);

    /// <summary>
    /// Store folder for an explicit or selected feed.
    /// </summary>
    public static string ResolveMarketFolder(string dataFolder, string explicitFeed, string configuredDefault = null)
        => MarketFolderPrefix
           + ResolveStoreFeed(dataFolder, explicitFeed, configuredDefault);

    /// <summary>
    /// Persists the operator's choice. Refuses an unknown feed and one that
    /// cannot be selected.
    /// </summary>
    public static void WriteSelection(string dataFolder, string feed, string source, DateTime updatedAtUtc)
    {
        // Normalize first so the blocked check and the stored name both use the canonical
        // spelling.
        feed = Normalize(feed);
        if (SelectionBlockedReason(feed) is { } blocked)
            throw new ArgumentException(blocked, nameof(feed));
        var path = SelectionPath(dataFolder);
        // This is needed on the first write, when the selection directory may not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // A unique temporary name keeps concurrent writers from writing into the same file.
        var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(
            new Selection(feed, source, updatedAtUtc), new JsonSerializerOptions { WriteIndented = true }));
        // The full content is written elsewhere and then moved into place, so the selection path
        // never holds a half-written file.
        File.Move(temporary, path, overwrite: true);
    }
}
